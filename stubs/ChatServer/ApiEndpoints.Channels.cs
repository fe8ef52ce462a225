// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal static partial class ApiEndpoints
{
    /// <summary>Location channels; each has its own CHANNEL conversation.</summary>
    private static void MapChannels(WebApplication app, ChatState s)
    {
        void Post(string path, Func<Call, object?> handler, bool auth = true, bool multipart = false) =>
            ApiEndpoints.Post(app, s, path, handler, auth, multipart);

        Channel OwnedChannel(Call c, string action)
        {
            var channel = s.ChannelOrThrow(c.Id("channelId"));
            return s.ConversationFor(channel.ConversationId, c.Me.Id).MemberOf(c.Me.Id)!.Role == "OWNER"
                ? channel
                : throw Forbidden($"只有频道创建者可以{action}");
        }

        // Great-circle distance in kilometres (haversine).
        static double DistanceKm(double lat1, double lng1, double lat2, double lng2)
        {
            static double Rad(double degrees) => degrees * Math.PI / 180;
            var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) +
                    Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lng2 - lng1) / 2), 2);
            return 2 * 6371.0088 * Math.Asin(Math.Sqrt(a));
        }

        Post("/api/channels/create", c =>
        {
            var name = c.Str("conversationName").Trim();
            var lat = c.Double("geoLat");
            var lng = c.Double("geoLng");
            var radiusKm = c.Int("radiusKm") ?? 0;
            if (name.Length == 0)
            {
                throw Bad("频道名称不能为空");
            }

            if (lat is null || lng is null || radiusKm <= 0)
            {
                throw Bad("请提供频道位置和半径");
            }

            var conversation = s.NewConversation("CHANNEL", name);
            conversation.Members.Add(new Member { UserId = c.Me.Id, Role = "OWNER" });
            var channel = new Channel
            {
                Id = s.NextId(),
                ConversationId = conversation.Id,
                CreatedBy = c.Me.Id,
                Lat = lat.Value,
                Lng = lng.Value,
                RadiusKm = radiusKm
            };
            s.Channels[channel.Id] = channel;
            return s.ChannelItem(channel);
        });

        Post("/api/channels/update", c =>
        {
            var channel = s.ChannelOrThrow(c.Id("channelId"));
            var conversation = s.ConversationFor(channel.ConversationId, c.Me.Id);
            if (!IsManager(conversation.MemberOf(c.Me.Id)!))
            {
                throw Forbidden("只有频道创建者或管理员可以修改资料");
            }

            var name = c.Str("conversationName").Trim();
            var announcement = c.OptStr("conversationAnnouncement");
            if (name.Length == 0)
            {
                throw Bad("频道名称不能为空");
            }

            conversation.Title = name;
            conversation.AvatarUrl = c.OptStr("conversationAvatarUrl") ?? conversation.AvatarUrl;
            conversation.Announcement = announcement ?? conversation.Announcement;
            return s.ChannelItem(channel);
        });

        Post("/api/channels/join", c =>
        {
            var conversation = s.Conversations[s.ChannelOrThrow(c.Id("channelId")).ConversationId];
            // Joining a channel one is already in changes nothing.
            if (conversation.MemberOf(c.Me.Id) is null)
            {
                conversation.Members.Add(new Member { UserId = c.Me.Id });
            }

            return null;
        });

        Post("/api/channels/leave", c =>
        {
            var channel = s.ChannelOrThrow(c.Id("channelId"));
            var conversation = s.ConversationFor(channel.ConversationId, c.Me.Id);
            var me = conversation.MemberOf(c.Me.Id)!;
            if (me.Role == "OWNER")
            {
                throw Forbidden("频道创建者不能退出，请解散频道");
            }

            conversation.Members.Remove(me);
            return null;
        });

        Post("/api/channels/remove", c =>
        {
            var conversation = s.Conversations[OwnedChannel(c, "移除成员").ConversationId];
            var target = TargetIn(conversation, c);
            if (target.UserId == c.Me.Id)
            {
                throw Bad("不能移除自己");
            }

            conversation.Members.Remove(target);
            return null;
        });

        Post("/api/channels/dissolve", c =>
        {
            var channel = OwnedChannel(c, "解散频道");
            channel.Status = "DISSOLVED";
            s.Conversations[channel.ConversationId].Dissolved = true;
            return null;
        });

        Post("/api/channels/mine", c =>
            Page(s.Channels.Values
                .Where(ch => ch.Status == "ACTIVE" && s.Conversations[ch.ConversationId].MemberOf(c.Me.Id) != null)
                .OrderByDescending(ch => ch.Id)
                .Select(s.ChannelItem), c));

        Post("/api/channels/nearby", c =>
        {
            var lat = c.Double("geoLat");
            var lng = c.Double("geoLng");
            var radiusKm = c.Double("radiusKm") ?? 0;
            if (lat is null || lng is null || radiusKm <= 0)
            {
                throw Bad("请提供位置和查询半径");
            }

            return Page(s.Channels.Values
                .Where(ch => ch.Status == "ACTIVE")
                .Select(ch => (Channel: ch, Distance: DistanceKm(lat.Value, lng.Value, ch.Lat, ch.Lng)))
                .Where(x => x.Distance <= radiusKm)
                .OrderBy(x => x.Distance)
                .ThenByDescending(x => x.Channel.Id)
                .Select(x => s.ChannelItem(x.Channel)), c);
        });

        // Anyone signed in may see who is in a live channel, so a nearby one can be looked into before joining.
        Post("/api/channels/members", c =>
        {
            var channel = s.ChannelOrThrow(c.Id("channelId"));
            return s.MemberItems(s.Conversations[channel.ConversationId]).ToList();
        });
    }
}
