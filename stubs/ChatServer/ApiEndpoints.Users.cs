// Part of the in-memory stand-in for the chat server, which cannot be had here.
namespace SecurityChat.ChatServer;

internal static partial class ApiEndpoints
{
    /// <summary>Auth, users, friends and files.</summary>
    private static void MapUsers(WebApplication app, ChatState s)
    {
        void Post(string path, Func<Call, object?> handler, bool auth = true, bool multipart = false) =>
            ApiEndpoints.Post(app, s, path, handler, auth, multipart);

        object TokenData(Session session) => new
        {
            accessToken = session.AccessToken,
            accessTokenExpireAt = Json.Iso(session.AccessExpireAt),
            refreshToken = session.RefreshToken,
            refreshTokenExpireAt = Json.Iso(session.RefreshExpireAt)
        };

        string StoreFile(UploadedFile file)
        {
            var id = s.NextId().ToString();
            s.Files[id] = file;
            return id;
        }

        string FileUrl(string id, UploadedFile file) => $"/files/{id}/{Uri.EscapeDataString(file.Name)}";

        // ---- auth ----

        Post("/api/auth/register", c =>
        {
            var username = c.Str("username").Trim();
            var password = c.Str("password");
            var nickname = c.Str("nickname").Trim();
            if (username.Length == 0 || password.Length == 0)
            {
                throw Bad("用户名和密码不能为空");
            }

            if (s.Users.Values.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
            {
                throw Conflict("用户名已被注册");
            }

            var user = new User
            {
                Id = s.NextId(),
                Username = username,
                Password = password,
                Nickname = nickname.Length == 0 ? username : nickname
            };
            s.Users[user.Id] = user;
            return new { userId = user.Id.ToString(), username = user.Username };
        }, auth: false);

        Post("/api/auth/login", c =>
        {
            var username = c.Str("username").Trim();
            var user = s.Users.Values.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != c.Str("password"))
            {
                throw new ApiError("UNAUTHORIZED", "用户名或密码错误");
            }

            return TokenData(s.IssueSession(user.Id));
        }, auth: false);

        Post("/api/auth/refresh", c =>
        {
            if (!s.SessionsByRefresh.TryGetValue(c.Str("refreshToken"), out var session) ||
                session.RefreshExpireAt <= DateTime.UtcNow)
            {
                throw new ApiError("UNAUTHORIZED", "登录已过期，请重新登录");
            }

            // Both tokens are replaced; the old pair stops working.
            s.DropSession(session);
            return TokenData(s.IssueSession(session.UserId));
        }, auth: false);

        // ---- users ----

        Post("/api/users/me", c => s.UserProfile(c.Me));

        Post("/api/users/detail", c => s.UserProfile(s.UserOrThrow(c.Id("userId"))));

        Post("/api/users/search", c =>
        {
            var keyword = c.Str("keyword").Trim();
            if (keyword.Length == 0)
            {
                return new List<object>();
            }

            return s.Users.Values
                .Where(u => u.Id != c.Me.Id &&
                            (u.Id.ToString() == keyword ||
                             u.Username.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                             u.Nickname.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(u => u.Id)
                .Take(20)
                .Select(u => new { userId = u.Id.ToString(), username = u.Username, nickname = u.Nickname, avatarUrl = u.AvatarUrl, status = "NORMAL" })
                .ToList();
        });

        Post("/api/users/me/profile", c =>
        {
            var gender = c.Str("gender").Trim().ToUpperInvariant();
            var birthday = c.OptStr("birthday")?.Trim();
            var me = c.Me;
            // A blank nickname keeps the old one; the other fields take what the form sent.
            if (c.Str("nickname").Trim() is { Length: > 0 } nickname)
            {
                me.Nickname = nickname;
            }

            me.Gender = gender.Length > 0 ? gender : "UNKNOWN";
            me.Birthday = birthday ?? me.Birthday;
            me.Signature = c.OptStr("signature") ?? me.Signature;
            return s.UserProfile(me);
        });

        Post("/api/users/avatar/update", c =>
        {
            var file = c.File ?? throw Bad("请选择头像文件");
            var id = StoreFile(file);
            c.Me.AvatarUrl = FileUrl(id, file);
            return new { avatarUrl = c.Me.AvatarUrl, storageKey = id };
        }, multipart: true);

        // ---- friends ----

        object RequestItem(FriendRequest r) => new
        {
            requestId = r.Id.ToString(),
            fromUserId = r.FromUserId.ToString(),
            fromUsername = s.Users[r.FromUserId].Username,
            toUserId = r.ToUserId.ToString(),
            toUsername = s.Users[r.ToUserId].Username,
            message = r.Message,
            status = r.Status
        };

        Post("/api/friends/apply", c =>
        {
            var target = s.UserOrThrow(c.Id("targetUserId"));
            if (target.Id == c.Me.Id)
            {
                throw Bad("不能添加自己为好友");
            }

            if (s.AreFriends(c.Me.Id, target.Id))
            {
                throw Conflict("你们已经是好友了");
            }

            if (s.FriendRequests.Any(r => r.FromUserId == c.Me.Id && r.ToUserId == target.Id && r.Status == "PENDING"))
            {
                throw Conflict("已发送过好友请求，请等待对方处理");
            }

            var request = new FriendRequest { Id = s.NextId(), FromUserId = c.Me.Id, ToUserId = target.Id, Message = c.Str("message") };
            s.FriendRequests.Add(request);
            return RequestItem(request);
        });

        Post("/api/friends/pending/received", c =>
            Page(s.FriendRequests.Where(r => r.ToUserId == c.Me.Id && r.Status == "PENDING").Reverse().Select(RequestItem), c));

        Post("/api/friends/pending/sent", c =>
            Page(s.FriendRequests.Where(r => r.FromUserId == c.Me.Id && r.Status == "PENDING").Reverse().Select(RequestItem), c));

        Post("/api/friends/handle", c =>
        {
            var request = s.FriendRequests.Find(r => r.Id == c.Id("requestId") && r.ToUserId == c.Me.Id)
                          ?? throw NotFound("好友请求不存在");
            if (request.Status != "PENDING")
            {
                throw Conflict("该好友请求已处理");
            }

            var accept = c.Bool("accept") ?? throw Bad("缺少处理结果");
            if (!accept)
            {
                request.Status = "REJECTED";
                return null;
            }

            // Accepting also settles a request the other way round between the same two users.
            foreach (var r in s.FriendRequests.Where(r => r.Status == "PENDING" &&
                                                         ChatState.Pair(r.FromUserId, r.ToUserId) == ChatState.Pair(request.FromUserId, request.ToUserId)))
            {
                r.Status = "ACCEPTED";
            }

            s.Friendships.TryAdd(ChatState.Pair(request.FromUserId, request.ToUserId), DateTime.UtcNow);
            return null;
        });

        Post("/api/friends/list", c =>
            Page(s.Friendships
                .Where(f => f.Key.Item1 == c.Me.Id || f.Key.Item2 == c.Me.Id)
                .OrderBy(f => f.Value)
                .Select(f => s.Users[f.Key.Item1 == c.Me.Id ? f.Key.Item2 : f.Key.Item1])
                .Select(u => new { userId = u.Id.ToString(), username = u.Username, nickname = u.Nickname, remark = "", avatarUrl = u.AvatarUrl }), c));

        Post("/api/friends/delete", c =>
        {
            // One record holds the friendship for both sides, so removing it ends it both ways.
            if (!s.Friendships.Remove(ChatState.Pair(c.Me.Id, c.Id("friendUserId"))))
            {
                throw NotFound("对方不是你的好友");
            }

            return null;
        });

        // ---- files ----

        Post("/api/files/upload", c =>
        {
            var file = c.File ?? throw Bad("请选择要上传的文件");
            var id = StoreFile(file);
            return new { url = FileUrl(id, file), originalFilename = file.Name, contentType = file.ContentType, size = file.Bytes.Length.ToString() };
        }, multipart: true);

        // Served without a token: the client's image loader sends none.
        app.MapGet("/files/{id}/{name}", (string id, string name) =>
        {
            UploadedFile? file;
            lock (s.Gate)
            {
                file = s.Files.GetValueOrDefault(id);
            }

            return file is null ? Results.NotFound() : Results.File(file.Bytes, file.ContentType);
        });
    }
}
