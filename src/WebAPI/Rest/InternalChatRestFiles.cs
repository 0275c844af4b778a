/*
 * Lists, deletes and serves internal chat files for the signed-in user. GetInternalChatFile finds
 * a file either by numeric id, allowed only for the chat's two users, or by token through
 * ParseFileToken, then passes it to ReturnFile. ReturnFile sets caching and may replace the
 * content with a thumbnail from GetImageResized when valid h and w query values are given. It then
 * sends the bytes either as a download or with a MIME type taken from the extension.
 */
using FM.TheRest;
using FM.TheRest.Server;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Extensions;
using RalreRa.Core.Helpers;
using RalreRa.Core.Models;
using RalreRa.Core.Serialization;
using RalreRa.Core.Web;
using RalreRa.Server.Managers;
using RalreRa.Server.Web;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class InternalChatRestFiles
    {
        [TheRestEvent(EventType.Read, "/v1/internalchat/{chatId}/files")]
        public static void GetInternalChatFiles(object sender, TheRestEventArgs e)
        {
            var chatid = e.GetParameter<int>("chatId");
            e.ResponseJson = JsonConvert.SerializeObject(InternalChatFileManager.GetInternalChatFiles(chatid, AuthenticationManager.GetCurrentIdentity(e.Context).UserID));
        }

        /// <summary>
        /// Handles Create on the same path exactly like the Read handler above: it returns the file
        /// list and stores nothing.
        /// </summary>
        [TheRestEvent(EventType.Create, "/v1/internalchat/{chatId}/files")]
        public static void GetInternalChatFilesTemp(object sender, TheRestEventArgs e)
        {
            var chatid = e.GetParameter<int>("chatId");
            e.ResponseJson = JsonConvert.SerializeObject(InternalChatFileManager.GetInternalChatFiles(chatid, AuthenticationManager.GetCurrentIdentity(e.Context).UserID));
        }


        [TheRestEvent(EventType.Delete, "/v1/internalchatfiles/{fileId}")]
        public static void DeleteInternalChatFile(object sender, TheRestEventArgs e)
        {
            var fileid = e.GetParameter<int>("fileId");

            InternalChatFileManager.DeleteInternalChatFile(fileid, AuthenticationManager.GetCurrentIdentity(e.Context).UserID);
        }

        [TheRestSecurity(false)]
        [TheRestEvent(EventType.Read, "/v1/internalchatfiles/{fileId}")]
        public static void GetInternalChatFile(object sender, TheRestEventArgs e)
        {
            var fileParam = e.GetParameter("fileId");

            // An empty fileId is refused only when the request is unauthenticated. An
            // authenticated empty value fails to parse below and goes to ParseFileToken.
            if (string.IsNullOrEmpty(fileParam) && !e.Context.User.Identity.IsAuthenticated)
                throw new UnauthorizedAccessException("Invalid file request.");

            InternalChatFile file = null;

            int fileId = 0;

            // Numeric values such as "42" are treated as file ids and checked against the chat's
            // users. Any other value is treated as a token and skips that check.
            if (int.TryParse(fileParam, out fileId))
            {
                file = InternalChatFileManager.GetInternalChatFile(fileId);
                //only the chat participants may access the file by id
                if (file != null &&
                    AuthenticationManager.GetCurrentIdentity(e.Context).UserID != file.InternalChat.User1 &&
                    AuthenticationManager.GetCurrentIdentity(e.Context).UserID != file.InternalChat.User2)
                    throw new UnauthorizedAccessException("You don't have permission to access the requested file.");
            }
            else
            {
                file = InternalChatFileManager.ParseFileToken(fileParam);
            }
            if (file == null)
                throw new FileNotFoundException("Invalid file specified.");

            ReturnFile(file, e);
        }

        /// <summary>
        /// Turns an image file into resized bytes via ResizeTo, which receives height before width,
        /// and ImageConverter. The stream, the source image and the resized copy are disposed after
        /// conversion.
        /// </summary>
        private static byte[] GetImageResized(string path, int width, int height)
        {
            byte[] imageOut = null;
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var image = Image.FromStream(fileStream))
                {
                    var resized = image.ResizeTo(height, width);
                    ImageConverter converter = new ImageConverter();
                    imageOut = (byte[])converter.ConvertTo(resized, typeof(byte[]));
                    resized.Dispose();
                }
            }
            return imageOut;
        }
        private static void ReturnFile(InternalChatFile file, TheRestEventArgs e)
        {
            var download = e.Context.Request.QueryString["download"];
            var queryH = e.Context.Request.QueryString["h"];
            var queryW = e.Context.Request.QueryString["w"];
            var fileExt = Path.GetExtension(file.Filename);
            //assume all files are static accept for tokens
            RalreRa.Server.Web.WebUtilities.SetCache(e.Context.Response, new TimeSpan(AES.TOKEN_LIFETIME_HOURS, 0, 0));

            byte[] allBytes = null;
            // A thumbnail is made only when h and w both parse and lie in 1..599 and 1..799. For
            // example, h=100&w=200 resizes photo.jpg and turns report.pdf into a resized PDF icon,
            // while h=600 sends the original bytes.
            if (!string.IsNullOrEmpty(queryH) && !string.IsNullOrEmpty(queryW))
            {
                int h = 0;
                int w = 0;
                if (int.TryParse(queryH, out h) && int.TryParse(queryW, out w))
                {
                    if (h > 0 && w > 0 && h < 600 && w < 800)
                    {
                        // Matching is case-sensitive, so "photo.JPG" gets the generic document
                        // icon instead of a resized photo.
                        switch (Path.GetExtension(file.Filename).Trim('.'))
                        {
                            case "pdf":
                                allBytes = GetImageResized(e.Context.Server.MapPath("~/images/pdf.png"), w, h);
                                break;
                            case "jpg":
                            case "jpeg":
                            case "bmp":
                            case "gif":
                            case "png":
                                allBytes = GetImageResized(file.FullPathOnDisk, w, h);
                                break;
                            default:
                                allBytes = GetImageResized(e.Context.Server.MapPath("~/images/document_generic.png"), w, h);
                                break;
                        }
                    }
                }
            }
            // With a thumbnail the extension becomes png, so the MIME lookup below uses png rather
            // than the stored file's extension.
            if (allBytes == null)
            {
                allBytes = FileHelpers.ReadAllBytesShared(file.FullPathOnDisk);
            }
            else
            {
                fileExt = "png";
            }

            // Download needs "true" after trimming and lowercasing, for example download=True. The
            // bytes then go out as application/octet-stream under the original filename, whether
            // or not they are a thumbnail.
            if (!string.IsNullOrEmpty(download) && download.ToLower().Trim() == "true")
            {
                e.ResponseBytes = allBytes;

                e.Context.Response.ContentType = "application/octet-stream";

                RalreRa.Core.Web.WebUtilities.SetDownloadFilename(e.Context.Request, e.Context.Response, file.Filename);
            }
            else
            {
                e.ResponseBytes = allBytes;

                var contentType = RalreRa.Core.Web.WebUtilities.GetMimeType(fileExt);
                // The content type is also stored in Context.Items under this key.
                e.Context.Items["hack-content-type"] = contentType;
                e.Context.Response.ContentType = contentType;
            }
        }


    }
}
