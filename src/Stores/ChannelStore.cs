using SecurityChat.Client.Models;
using System.Collections.Generic;
using System.Linq;

namespace SecurityChat.Client.Stores;

public sealed class ChannelStore
{
    private readonly List<ChannelListItemModel> _items = new();

    public IReadOnlyList<ChannelListItemModel> Items => _items;

    public void ReplaceAll(IEnumerable<ChannelListItemModel> channels)
    {
        _items.Clear();
        _items.AddRange(channels);
    }

    public void AddOrUpdate(ChannelListItemModel channel)
    {
        // An existing channel is updated in place so bound UI objects keep their identity and
        // position; new channels go to the front.
        var existing = _items.FirstOrDefault(x => x.ChannelId == channel.ChannelId);
        if (existing != null)
        {
            existing.ConversationId = channel.ConversationId;
            existing.Title = channel.Title;
            existing.AvatarUrl = channel.AvatarUrl;
            existing.Announcement = channel.Announcement;
            existing.Status = channel.Status;
            existing.CreatedBy = channel.CreatedBy;
            existing.IsJoined = channel.IsJoined;
            existing.IsOwner = channel.IsOwner;
            return;
        }

        // New channels are inserted at index 0, so the most recently added channel shows first.
        _items.Insert(0, channel);
    }

    public void Remove(string channelId)
    {
        var existing = _items.FirstOrDefault(x => x.ChannelId == channelId);
        if (existing != null)
        {
            _items.Remove(existing);
        }
    }

    public ChannelListItemModel? GetByConversationId(string conversationId)
    {
        return _items.FirstOrDefault(x => x.ConversationId == conversationId);
    }

    public ChannelListItemModel? GetByChannelId(string channelId)
    {
        return _items.FirstOrDefault(x => x.ChannelId == channelId);
    }

    public IEnumerable<ChannelListItemModel> GetJoinedChannels()
    {
        // This is a lazy query over the live list, so changing the store while enumerating it
        // throws.
        return _items.Where(x => x.IsJoined);
    }
}
