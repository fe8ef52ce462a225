/*
 * Wraps the user endpoints: current user, search, detail, profile update and avatar upload. JSON
 * calls go through ApiClientBase.PostAsync with an access token. The avatar upload builds
 * multipart form data and sends it through PostMultipartAsync. Both "me" and detail return the
 * same current-user shape.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;
using SecurityChat.Client.Services;
using SecurityChat.Client.Services.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class UserApiClient : ApiClientBase
{
    public UserApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    public Task<ApiResponse<CurrentUserResponseData>> GetMeAsync(string accessToken)
    {
        // The endpoint is reached by POST, so an empty request object is still sent as the body.
        return PostAsync<EmptyRequest, ApiResponse<CurrentUserResponseData>>(
            "/api/users/me",
            new EmptyRequest(),
            accessToken);
    }

    public Task<ApiResponseList<UserSearchResponseData>> SearchUsersAsync(string keyword, string accessToken)
    {
        // The keyword is sent as given; an empty or whitespace keyword is not filtered out here.
        return PostAsync<UserSearchRequest, ApiResponseList<UserSearchResponseData>>(
            "/api/users/search",
            new UserSearchRequest { Keyword = keyword },
            accessToken);
    }

    public Task<ApiResponse<CurrentUserResponseData>> GetUserDetailAsync(string userId, string accessToken)
    {
        return PostAsync<UserDetailRequest, ApiResponse<CurrentUserResponseData>>(
            "/api/users/detail",
            new UserDetailRequest { UserId = userId },
            accessToken);
    }

    public async Task<ApiResponse<UpdateAvatarResponseData>> UpdateAvatarAsync(string filePath, string accessToken)
    {
        var fileName = Path.GetFileName(filePath);
        var contentType = GetContentType(fileName);
        // The using declaration disposes the form, and with it the file stream, once the awaited
        // upload has finished.
        using var content = BuildMultipartContent(filePath, fileName, contentType);
        return await PostMultipartAsync<ApiResponse<UpdateAvatarResponseData>>("/api/users/avatar/update", content, accessToken);
    }

    public Task<ApiResponse<CurrentUserResponseData>> UpdateProfileAsync(UpdateCurrentUserRequest request, string accessToken)
    {
        return PostAsync<UpdateCurrentUserRequest, ApiResponse<CurrentUserResponseData>>(
            "/api/users/me/profile",
            request,
            accessToken);
    }

    private static string GetContentType(string fileName)
    {
        // Matched after lowercasing; this list has no ".pdf" entry, so a PDF avatar would be
        // labeled application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }

    private static MultipartFormDataContent BuildMultipartContent(string filePath, string fileName, string contentType)
    {
        var form = new MultipartFormDataContent();
        // Opening the file here means a missing path throws before any request is made.
        var fileStream = File.OpenRead(filePath);
        var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The image is sent in a form field named "file" under its bare file name.
        form.Add(fileContent, "file", fileName);
        return form;
    }
}
