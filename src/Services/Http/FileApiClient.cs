/*
 * Uploads a local file to the file endpoint as multipart form data. It labels the file part with a
 * content type guessed from the file name and sends it through ApiClientBase.PostMultipartAsync.
 * The access token is optional here, unlike most other calls.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SecurityChat.Client.Contracts.Http;

namespace SecurityChat.Client.Services.Http;

public sealed class FileApiClient : ApiClientBase
{
    public FileApiClient(HttpClient httpClient, Func<Uri> baseAddressProvider)
        : base(httpClient, baseAddressProvider)
    {
    }

    /// <summary>
    /// The content type is chosen from the file extension alone; the file's bytes are not
    /// inspected. The multipart content, and with it the opened file stream, is disposed when the
    /// call finishes.
    /// </summary>
    public async Task<ApiResponse<FileUploadResponseData>> UploadAsync(string filePath, string? accessToken = null)
    {
        // Path.GetFileName drops any directory, so the server receives only the bare name, for
        // example "report.pdf" from a full path.
        var fileName = Path.GetFileName(filePath);
        var contentType = GetContentType(fileName);
        using var content = BuildMultipartContent(filePath, fileName, contentType);
        return await PostMultipartAsync<ApiResponse<FileUploadResponseData>>("/api/files/upload", content, accessToken);
    }

    private static string GetContentType(string fileName)
    {
        // Lowercasing makes the match case-insensitive, so "photo.JPG" maps to image/jpeg; no
        // extension, or one not listed, falls through to application/octet-stream.
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    private static MultipartFormDataContent BuildMultipartContent(string filePath, string fileName, string contentType)
    {
        var form = new MultipartFormDataContent();
        // File.OpenRead runs before any request is built, so a missing or locked file throws here
        // and nothing is sent.
        var fileStream = File.OpenRead(filePath);
        var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The form field name "file" is what the upload endpoint receives; the stream now belongs
        // to the form and is released when the form is disposed.
        form.Add(fileContent, "file", fileName);
        return form;
    }
}
