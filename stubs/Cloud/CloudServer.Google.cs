// Part of the stand-in of the cloud hosts (CloudServer.cs): the Google Drive API v3 (www.googleapis.com)
// with the folder's files as the app's appDataFolder, as CloudGoogle calls it. A file's id is its name,
// base64url; a name holds one file (a create of an existing name replaces it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudHost
{
    public partial class CloudServer
    {
        private const string DRIVE_FILES = "/drive/v3/files";
        private const string DRIVE_UPLOAD = "/upload/drive/v3/files";

        private void _Google(Req r)
        {
            if (_Bearer(r) == null)
                return;

            bool fUpload = r.Path.StartsWith(DRIVE_UPLOAD);
            string sBase = fUpload ? DRIVE_UPLOAD : DRIVE_FILES;
            if (!r.Path.StartsWith(sBase))
            {
                r.Status(404);
                return;
            }
            string sId = r.Path.Substring(sBase.Length).TrimStart('/');
            string sName = sId == "" ? null : _NameOfId(Uri.UnescapeDataString(sId));

            // Only these calls are served. A GET without alt=media, which Drive answers with the
            // file's metadata, and a metadata-only PATCH on the files path, which Drive also
            // accepts, both end in 405 here.
            if (sId == "" && !fUpload && r.Method == "GET")
                _GoogleList(r);
            else if (sId == "" && fUpload && r.Method == "POST")
                _GoogleUpload(r, null);
            else if (sName == null || !_Exists(sName))
                _GoogleError(r, 404, "File not found: " + sId + ".");
            else if (fUpload && r.Method == "PATCH")
                _GoogleUpload(r, sName);
            else if (!fUpload && r.Method == "GET" && r.Query("alt") == "media")
                r.Bytes(200, System.IO.File.ReadAllBytes(_PathOf(sName)));
            else if (!fUpload && r.Method == "DELETE")
            {
                _DeleteFile(sName);
                r.Status(204);
            }
            else
                r.Status(405);
        }

        /// <summary>
        /// files.list. The app's files are seen only in the appDataFolder space. The query (q) may
        /// name one file: name = '...'.
        /// </summary>
        private void _GoogleList(Req r)
        {
            IEnumerable<string> vsNames = (r.Query("spaces") ?? "drive").Split(',').Contains("appDataFolder") ? _FileNames() : new string[0];

            string sQuery = r.Query("q");
            if (!string.IsNullOrWhiteSpace(sQuery))
            {
                // The q parameter supports only a single name = '...' test; any other Drive query
                // term, such as trashed or mimeType, gets 400 here.
                Match m = Regex.Match(sQuery.Trim(), @"^name\s*=\s*'((?:[^'\\]|\\.)*)'$");
                if (!m.Success)
                {
                    _GoogleError(r, 400, "Invalid Value");
                    return;
                }
                string sWanted = Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1");
                vsNames = vsNames.Where(s => s == sWanted);
            }

            // There is no paging: every match comes in one response without a nextPageToken, where
            // Drive pages by pageSize, 100 by default.
            r.Json(200, new Dictionary<string, object>
            {
                ["kind"] = "drive#fileList",
                ["files"] = vsNames.Select(_GoogleFile).ToArray(),
            });
        }

        /// <summary>
        /// files.create (sName null) and files.update with uploadType=multipart: a JSON metadata part
        /// (name and parents on create, modifiedTime) and the content part.
        /// </summary>
        private void _GoogleUpload(Req r, string sName)
        {
            byte[][] vvbParts = _MultipartParts(r);
            // Only uploadType=multipart is accepted; the media and resumable uploads that Drive
            // also offers get 400 here.
            if (r.Query("uploadType") != "multipart" || vvbParts == null || vvbParts.Length != 2)
            {
                _GoogleError(r, 400, "Multipart upload with metadata and content expected");
                return;
            }
            JsonElement aMetadata = _ParseJson(Encoding.UTF8.GetString(vvbParts[0]));

            if (sName == null)
            {
                sName = _JsonString(aMetadata, "name");
                bool fAppData = aMetadata.TryGetProperty("parents", out JsonElement aParents) && aParents.ValueKind == JsonValueKind.Array
                    && aParents.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.String && a.GetString() == "appDataFolder");
                if (!fAppData)
                {
                    // The drive.appdata scope reaches the app folder only.
                    _GoogleError(r, 403, "The granted scopes do not give access to all of the requested spaces.");
                    return;
                }
            }
            if (_PathOf(sName) == null)
            {
                _GoogleError(r, 400, "Invalid file name");
                return;
            }

            _WriteFile(sName, vvbParts[1], _ParseIsoTime(_JsonString(aMetadata, "modifiedTime"), DateTime.UtcNow));
            r.Json(200, _GoogleFile(sName));
        }

        private Dictionary<string, object> _GoogleFile(string sName)
        {
            // The fields parameter is ignored and all of these properties always come back,
            // whereas Drive v3 by default returns only kind, id, name and mimeType unless fields
            // asks for more.
            return new Dictionary<string, object>
            {
                ["kind"] = "drive#file",
                ["id"] = _IdOf(sName),
                ["name"] = sName,
                ["mimeType"] = "application/octet-stream",
                ["parents"] = new string[] { "appDataFolder" },
                ["size"] = _Size(sName).ToString(),
                ["modifiedTime"] = _IsoTime(_Modified(sName)),
            };
        }

        private static void _GoogleError(Req r, int nStatus, string sMessage)
        {
            r.Json(nStatus, new Dictionary<string, object>
            {
                ["error"] = new Dictionary<string, object> { ["code"] = nStatus, ["message"] = sMessage },
            });
        }

        /// <summary>
        /// The bodies of a multipart/related request (RFC 2387); null when it is not one.
        /// </summary>
        private static byte[][] _MultipartParts(Req r)
        {
            Match m = Regex.Match(r.Header("Content-Type") ?? "", "^multipart/related;.*boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!m.Success)
                return null;
            byte[] vbBody = r.Body();
            byte[] vbDelimiter = Encoding.ASCII.GetBytes("--" + m.Groups[1].Value);
            byte[] vbHeaderEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

            List<byte[]> vParts = new List<byte[]>();
            int iPos = _IndexOf(vbBody, vbDelimiter, 0);
            while (iPos >= 0)
            {
                int iLineEnd = iPos + vbDelimiter.Length;
                if (iLineEnd + 2 <= vbBody.Length && vbBody[iLineEnd] == '-' && vbBody[iLineEnd + 1] == '-')
                    return vParts.ToArray();                                // closing delimiter
                int iContent = _IndexOf(vbBody, vbHeaderEnd, iLineEnd);
                int iNext = _IndexOf(vbBody, vbDelimiter, iLineEnd);
                if (iContent < 0 || iNext < 0 || iContent > iNext)
                    return null;
                iContent += vbHeaderEnd.Length;
                int iEnd = iNext - 2;                                       // the CRLF before the delimiter
                vParts.Add(vbBody.AsSpan(iContent, Math.Max(0, iEnd - iContent)).ToArray());
                iPos = iNext;
            }
            return null;
        }

        private static int _IndexOf(byte[] vbData, byte[] vbFind, int iStart)
        {
            int i = vbData.AsSpan(iStart).IndexOf(vbFind);
            return i < 0 ? -1 : i + iStart;
        }
    }
}
