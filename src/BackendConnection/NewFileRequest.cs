/*
 * Uploads one image to the files endpoint, from either a file on disk or an image that is already
 * encoded, and returns the outcome as a ResultParser dictionary. Both constructors store a
 * function rather than the data, so the base64 text is produced only when SendNewFile runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;

namespace CalvaTo
{
    /// <summary>
    /// Uploads an image; "success" holds the JsonImage with the uri the image is named by after.
    /// </summary>
    public class NewFileRequest
    {
        private static readonly string fileAddr = BackendManager.siteLinkForProd + "files";

        private readonly Func<string> base64;
        private readonly string contentType;

        public NewFileRequest(Java.IO.File file, string contentType)
        {
            // The file is read at send time, inside the call that Parse wraps, so a missing or
            // unreadable file becomes an exception entry in the result.
            base64 = () => Convert.ToBase64String(File.ReadAllBytes(file.AbsolutePath));
            this.contentType = contentType;
        }

        public NewFileRequest(RequestModelPackageStatus.Image image, string contentType)
        {
            base64 = () => image.imageData?.Base64;
            this.contentType = contentType;
        }

        public Task<Dictionary<string, object>> SendNewFile()
        {
            return ResultParser.Parse(async () =>
            {
                var body = new RequestModelPackageStatus.ImageData
                {
                    h = new RequestModelPackageStatus.H { ContentType = contentType },
                    Base64 = base64()
                };
                var (code, image) = await GenericJsonRequest<JsonImage>.GetUnWrappedRequest().MakeJsonPostRequest(fileAddr, body);
                return image;
            });
        }
    }
}
