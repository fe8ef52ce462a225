/*
 * Two selection origins, Auto and Manual; Auto is zero and therefore the default value.
 */
namespace SecurityChat.Client.ViewModels;

public enum ConversationSelectionOrigin
{
    Auto,
    Manual
}
