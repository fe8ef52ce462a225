/*
 * Bindable chat message that holds server fields as plain properties and derives display strings
 * from them. Stored setters raise notifications for the computed properties that read them, so
 * bound text refreshes when Text, ContentJson, Status, ReadSummary, FailureReason,
 * MentionPrefixText or SentAt change. Recall state comes from either a normalized status of
 * REVOKED or a "recalled" object inside ContentJson, and both DisplayText and StatusText give it
 * priority. Resource details are read on demand from the Resource JSON element.
 */
using System.Text.Json;
using SecurityChat.Client.Helpers;
using SecurityChat.Client.ViewModels;

namespace SecurityChat.Client.Models;

public sealed class ChatMessageModel : ViewModelBase
{
    private string _msgId = string.Empty;
    private string _conversationId = string.Empty;
    private string _senderUserId = string.Empty;
    private string _senderDisplayName = string.Empty;
    private string _senderAvatarUrl = string.Empty;
    private string _text = string.Empty;
    private string _messageType = string.Empty;
    private string _contentType = string.Empty;
    private string _messageRelationFlags = string.Empty;
    private string _contentJson = string.Empty;
    private string _mentionPrefixText = string.Empty;
    private string _relationSummary = string.Empty;
    private string _replyPreview = string.Empty;
    private JsonElement? _content;
    private JsonElement? _resource;
    private JsonElement? _relatedMessage;
    private JsonElement? _relatedUsers;
    private string _status = string.Empty;
    private string _readSummary = string.Empty;
    private string _failureReason = string.Empty;
    private DateTime? _sentAt;
    private long _seq;
    private bool _isOutgoing;
    private bool _canViewReadReceipts;
    private bool _canRevoke;

    public string MsgId
    {
        get => _msgId;
        set => SetProperty(ref _msgId, value);
    }

    public string ConversationId
    {
        get => _conversationId;
        set => SetProperty(ref _conversationId, value);
    }

    public string SenderUserId
    {
        get => _senderUserId;
        set => SetProperty(ref _senderUserId, value);
    }

    public string SenderDisplayName
    {
        get => _senderDisplayName;
        set => SetProperty(ref _senderDisplayName, value);
    }

    public string SenderAvatarUrl
    {
        get => _senderAvatarUrl;
        set => SetProperty(ref _senderAvatarUrl, value);
    }

    public string Text
    {
        get => _text;
        set
        {
            // DisplayText is built from Text, so bindings to it are told to re-read whenever this
            // setter reports a change.
            if (SetProperty(ref _text, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    public string MessageType
    {
        get => _messageType;
        set => SetProperty(ref _messageType, value);
    }

    public string ContentType
    {
        get => _contentType;
        set => SetProperty(ref _contentType, value);
    }

    public string MessageRelationFlags
    {
        get => _messageRelationFlags;
        set => SetProperty(ref _messageRelationFlags, value);
    }

    public string ContentJson
    {
        get => _contentJson;
        set
        {
            // ContentJson feeds the recall check and the recalled nickname, which in turn decide
            // DisplayText and StatusText, so all four are announced again.
            if (SetProperty(ref _contentJson, value))
            {
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IsRecalled));
                OnPropertyChanged(nameof(RecalledDisplayText));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public JsonElement? Content
    {
        get => _content;
        set => SetProperty(ref _content, value);
    }

    public JsonElement? Resource
    {
        get => _resource;
        set => SetProperty(ref _resource, value);
    }

    /// <summary>
    /// Returns the string "url" member of a Resource object. It returns empty when Resource is
    /// null, is not an object, lacks the member or holds a non-string there.
    /// </summary>
    public string ResourceUrl
    {
        get
        {
            if (_resource is not JsonElement resource || resource.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            if (resource.TryGetProperty("url", out var urlElement) &&
                urlElement.ValueKind == JsonValueKind.String)
            {
                return urlElement.GetString() ?? string.Empty;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The URL is exposed only for image messages, so a non-image resource URL gives empty here.
    /// </summary>
    public string ImageResourceUrl => IsImageMessage ? ResourceUrl : string.Empty;

    public string ResourceName
    {
        get
        {
            if (_resource is not JsonElement resource || resource.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            if (resource.TryGetProperty("name", out var nameElement) &&
                nameElement.ValueKind == JsonValueKind.String)
            {
                return nameElement.GetString() ?? string.Empty;
            }

            return string.Empty;
        }
    }

    public string ResourceMimeType
    {
        get
        {
            if (_resource is not JsonElement resource || resource.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            if (resource.TryGetProperty("mimeType", out var mimeTypeElement) &&
                mimeTypeElement.ValueKind == JsonValueKind.String)
            {
                return mimeTypeElement.GetString() ?? string.Empty;
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Either the content type or the resource MIME type marks an image, case-insensitively. For
    /// example, ContentType "text" with mimeType "image/png" is still an image.
    /// </summary>
    public bool IsImageMessage
    {
        get => string.Equals(ContentType, "IMAGE", StringComparison.OrdinalIgnoreCase) ||
               ResourceMimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A message with a URL that is not an image counts as a file. For example, mimeType
    /// "application/pdf" with a url gives true, while "image/jpeg" gives false unless ContentType
    /// is FILE.
    /// </summary>
    public bool IsFileMessage
    {
        get => string.Equals(ContentType, "FILE", StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(ResourceUrl) && !IsImageMessage);
    }

    public JsonElement? RelatedMessage
    {
        get => _relatedMessage;
        set => SetProperty(ref _relatedMessage, value);
    }

    public JsonElement? RelatedUsers
    {
        get => _relatedUsers;
        set => SetProperty(ref _relatedUsers, value);
    }

    public string MentionPrefixText
    {
        get => _mentionPrefixText;
        set
        {
            if (SetProperty(ref _mentionPrefixText, value))
            {
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(HasMentionPrefix));
            }
        }
    }

    public bool HasMentionPrefix => !string.IsNullOrWhiteSpace(MentionPrefixText);

    public string DisplayText
    {
        get
        {
            if (IsRecalled)
            {
                return RecalledDisplayText;
            }

            return string.IsNullOrWhiteSpace(MentionPrefixText)
                ? Text
                : string.IsNullOrWhiteSpace(Text)
                    ? MentionPrefixText
                    : $"{MentionPrefixText} {Text}";
        }
    }

    /// <summary>
    /// Each read parses ContentJson again, and so do RecalledDisplayText and StatusText through it.
    /// </summary>
    public bool IsRecalled
    {
        get
        {
            if (string.Equals(MessageStatusMapper.Normalize(Status), "REVOKED", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return HasRecalledSnapshot(ContentJson);
        }
    }

    /// <summary>
    /// Puts the recalled snapshot's "nickname" string before the fixed label when it is present.
    /// For example, {"recalled":{"nickname":"Lee"}} gives "Lee " followed by the label; without a
    /// nickname only the label is shown.
    /// </summary>
    public string RecalledDisplayText
    {
        get
        {
            var nickname = ReadRecalledNickname(ContentJson);
            return string.IsNullOrWhiteSpace(nickname)
                ? "回撤了消息"
                : $"{nickname} 回撤了消息";
        }
    }

    public string RelationSummary
    {
        get => _relationSummary;
        set => SetProperty(ref _relationSummary, value);
    }

    public string ReplyPreview
    {
        get => _replyPreview;
        set => SetProperty(ref _replyPreview, value);
    }

    public DateTime? SentAt
    {
        get => _sentAt;
        set
        {
            if (SetProperty(ref _sentAt, value))
            {
                OnPropertyChanged(nameof(SentAtText));
            }
        }
    }

    /// <summary>
    /// Status drives IsRecalled and StatusText, so the setter announces again every property
    /// derived from it.
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IsRecalled));
                OnPropertyChanged(nameof(RecalledDisplayText));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string ReadSummary
    {
        get => _readSummary;
        set
        {
            if (SetProperty(ref _readSummary, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string FailureReason
    {
        get => _failureReason;
        set
        {
            if (SetProperty(ref _failureReason, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Formatted in local time; empty when SentAt is null.
    /// </summary>
    public string SentAtText => SentAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? string.Empty;

    public long Seq
    {
        get => _seq;
        set => SetProperty(ref _seq, value);
    }

    public bool IsOutgoing
    {
        get => _isOutgoing;
        set
        {
            if (SetProperty(ref _isOutgoing, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool CanViewReadReceipts
    {
        get => _canViewReadReceipts;
        set => SetProperty(ref _canViewReadReceipts, value);
    }

    /// <summary>
    /// Priority order: the recall text first, then FailureReason when the normalized status is
    /// FAILED, then a non-blank ReadSummary, then the status mapped to a label. For example, status
    /// FAILED with reason "timeout" shows "timeout" even when ReadSummary is set.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (IsRecalled)
            {
                return RecalledDisplayText;
            }

            if (!string.IsNullOrWhiteSpace(FailureReason) && MessageStatusMapper.Normalize(Status) == "FAILED")
            {
                return FailureReason;
            }

            return !string.IsNullOrWhiteSpace(ReadSummary)
                ? ReadSummary
                : MessageStatusMapper.ToChinese(Status);
        }
    }

    public bool IsSystemMessage => string.Equals(MessageType, "SYSTEM", StringComparison.OrdinalIgnoreCase);

    public bool CanRevoke
    {
        get => _canRevoke;
        set => SetProperty(ref _canRevoke, value);
    }

    private static bool HasRecalledSnapshot(string rawJson)
    {
        return TryReadRecalledSnapshot(rawJson, out _);
    }

    /// <summary>
    /// Empty unless a snapshot exists and its nickname is a JSON string.
    /// </summary>
    private static string ReadRecalledNickname(string rawJson)
    {
        return TryReadRecalledSnapshot(rawJson, out var recalled) &&
               recalled.TryGetProperty("nickname", out var nicknameElement) &&
               nicknameElement.ValueKind == JsonValueKind.String
            ? nicknameElement.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Parses the raw JSON and returns its recalled object. Blank input, a non-object root, no
    /// recalled object or malformed JSON all give false, and parse errors are swallowed.
    /// </summary>
    private static bool TryReadRecalledSnapshot(string rawJson, out JsonElement recalled)
    {
        recalled = default;
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(rawJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (TryFindRecalledElement(document.RootElement, out var recalledElement))
            {
                // Clone detaches the element from the document, which the using declaration
                // disposes on return; without it, reading the out value later would fail.
                recalled = recalledElement.Clone();
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Looks first for a top-level "recalled" object, then for one under a "content" object. A
    /// recalled value that is not an object is ignored in both places.
    /// </summary>
    private static bool TryFindRecalledElement(JsonElement root, out JsonElement recalled)
    {
        recalled = default;
        if (root.TryGetProperty("recalled", out var topLevel) && topLevel.ValueKind == JsonValueKind.Object)
        {
            recalled = topLevel;
            return true;
        }

        if (root.TryGetProperty("content", out var content) &&
            content.ValueKind == JsonValueKind.Object &&
            content.TryGetProperty("recalled", out var nested) &&
            nested.ValueKind == JsonValueKind.Object)
        {
            recalled = nested;
            return true;
        }

        return false;
    }
}
