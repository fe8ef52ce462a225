/*
 * Two dialog modes, Confirm and Notice; Confirm comes first, so it is the default value.
 */
namespace SecurityChat.Client.Views;

public enum ConfirmDialogMode
{
    Confirm,
    Notice
}
