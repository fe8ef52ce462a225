/*
 * Presents a store's conversations as a bindable list, copied once when the view model is built.
 */
using SecurityChat.Client.Models;
using SecurityChat.Client.Stores;
using System.Collections.ObjectModel;

namespace SecurityChat.Client.ViewModels.Conversations;

public sealed class ConversationListViewModel : ViewModelBase
{
    public ConversationListViewModel(ConversationStore conversationStore)
    {
        // A snapshot, so later changes to the store's items don't reach this list.
        Items = new ObservableCollection<ConversationListItemModel>(
            conversationStore.Items);
    }

    public ObservableCollection<ConversationListItemModel> Items { get; }
}
