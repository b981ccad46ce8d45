// Part of the stand-in of the cloud hosts (CloudServer.cs): the OneDrive API v1.0 (api.onedrive.com)
// on the folder's files as the app folder (drive/special/approot), as CloudMicrosoft calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CloudHost
{
    public partial class CloudServer
    {
        private const string ONEDRIVE_APPROOT = "/v1.0/drive/special/approot";
        private const string ONEDRIVE_UPLOAD = "/v1.0/upload/";

        // Open upload sessions: id -> (file name, lastModifiedDateTime).
        private readonly Dictionary<string, string[]> m_aUploadSessions = new Dictionary<string, string[]>();

        private void _OneDrive(Req r)
        {
            // PUT <uploadUrl>: the bytes of an upload session, sent whole. Upload and download URLs
            // carry their own authorization; the other requests need the bearer token.
            if (r.Path.StartsWith(ONEDRIVE_UPLOAD) && r.Method == "PUT")
            {
                string[] vsSession;
                lock (m_aLock)
                    m_aUploadSessions.Remove(r.Path.Substring(ONEDRIVE_UPLOAD.Length), out vsSession);
                if (vsSession == null)
                {
                    _OneDriveError(r, 404, "itemNotFound");
                    return;
                }
                // The body is written whole and Content-Range is never read. OneDrive instead
                // takes a session's bytes as ranged PUTs, each with a Content-Range header.
                _WriteFile(vsSession[0], r.Body(), _ParseIsoTime(vsSession[1], DateTime.UtcNow));
                r.Json(201, _OneDriveItem(vsSession[0]));
                return;
            }

            if (!r.Path.StartsWith(ONEDRIVE_APPROOT))
            {
                r.Status(404);
                return;
            }
            string sRest = r.Path.Substring(ONEDRIVE_APPROOT.Length);

            // GET approot/children: the listing.
            if (sRest == "/children" && r.Method == "GET")
            {
                if (_Bearer(r) != null)
                    r.Json(200, new Dictionary<string, object> { ["value"] = _FileNames().Select(_OneDriveItem).ToArray() });
                return;
            }

            // approot:/<name>[:/<action>]
            if (!sRest.StartsWith(":/"))
            {
                r.Status(404);
                return;
            }
            string sItem = sRest.Substring(2);
            string sAction = "";
            int iColon = sItem.IndexOf(":/");
            if (iColon >= 0)
            {
                sAction = sItem.Substring(iColon + 2);
                sItem = sItem.Substring(0, iColon);
            }
            string sName = Uri.UnescapeDataString(sItem.TrimEnd(':'));
            if (_PathOf(sName) == null)
            {
                _OneDriveError(r, 400, "invalidRequest");
                return;
            }
            if (sAction != "content" && _Bearer(r) == null)
                return;

            if (sAction == "upload.createSession" && r.Method == "POST")
            {
                JsonElement aBody = _ParseJson(r.BodyText());
                string sModified = null;
                if (aBody.TryGetProperty("item", out JsonElement aItem) && aItem.TryGetProperty("fileSystemInfo", out JsonElement aInfo))
                    sModified = _JsonString(aInfo, "lastModifiedDateTime");
                string sSession = _NewSecret("up");
                lock (m_aLock)
                    m_aUploadSessions[sSession] = new string[] { sName, sModified };
                r.Json(200, new Dictionary<string, object>
                {
                    ["uploadUrl"] = "https://api.onedrive.com" + ONEDRIVE_UPLOAD + sSession,
                    ["expirationDateTime"] = _IsoTime(DateTime.UtcNow.AddHours(1)),
                    ["nextExpectedRanges"] = new string[] { "0-" },
                });
                return;
            }

            if (!_Exists(sName))
            {
                _OneDriveError(r, 404, "itemNotFound");
                return;
            }
            if (sAction == "content" && r.Method == "GET")
                r.Bytes(200, System.IO.File.ReadAllBytes(_PathOf(sName)));
            else if (sAction == "" && r.Method == "GET")
                r.Json(200, _OneDriveItem(sName));
            else if (sAction == "" && r.Method == "DELETE")
            {
                _DeleteFile(sName);
                r.Status(204);
            }
            else
                r.Status(405);
        }

        private Dictionary<string, object> _OneDriveItem(string sName)
        {
            string sModified = _IsoTime(_Modified(sName));
            return new Dictionary<string, object>
            {
                ["id"] = _IdOf(sName),
                ["name"] = sName,
                ["size"] = _Size(sName),
                ["lastModifiedDateTime"] = sModified,
                ["file"] = new Dictionary<string, object> { ["mimeType"] = "application/octet-stream" },
                ["fileSystemInfo"] = new Dictionary<string, object> { ["createdDateTime"] = sModified, ["lastModifiedDateTime"] = sModified },
                ["@content.downloadUrl"] = "https://api.onedrive.com" + ONEDRIVE_APPROOT + ":/" + Uri.EscapeDataString(sName) + ":/content",
            };
        }

        private static void _OneDriveError(Req r, int nStatus, string sCode)
        {
            r.Json(nStatus, new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = sCode, ["message"] = sCode } });
        }
    }
}
