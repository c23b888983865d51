using Microsoft.AspNetCore.StaticFiles;

namespace Privobex.Web
{
    /// <summary>
    /// The content type of a file from its extension.
    /// </summary>
    public static class MimeMapping
    {
        private static readonly FileExtensionContentTypeProvider provider = new();

        /// <summary>
        /// application/octet-stream for an unknown extension or no file name.
        /// </summary>
        public static string GetMimeMapping(string fileName)
            => !string.IsNullOrEmpty(fileName) && provider.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
    }
}
