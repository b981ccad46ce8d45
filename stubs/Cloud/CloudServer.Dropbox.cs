// Part of the stand-in of the cloud hosts (CloudServer.cs): Dropbox API v2 (api.dropboxapi.com,
// content.dropboxapi.com) on the folder's files, as CloudDropbox2 calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CloudHost
{
    public partial class CloudServer
    {
        private void _Dropbox(Req r)
        {
            if (r.Method != "POST" && !(r.Method == "GET" && r.Path == "/2/files/download"))
            {
                r.Status(405);
                return;
            }
            if (_Bearer(r) == null)
                return;

            // RPC endpoints take their argument as the JSON body, content endpoints in the
            // Dropbox-API-Arg header.
            bool fContent = r.Host == "content.dropboxapi.com";
            JsonElement aArg = _ParseJson(fContent ? r.Header("Dropbox-API-Arg") : r.BodyText());
            string sName = (_JsonString(aArg, "path") ?? "").TrimStart('/');

            switch (r.Path)
            {
                case "/2/files/list_folder":
                    // The path argument is ignored, so every file is listed whatever folder is
                    // asked for; no cursor is returned either, while Dropbox always sends one with
                    // the entries.
                    r.Json(200, new Dictionary<string, object>
                    {
                        ["entries"] = _FileNames().Select(_DropboxMetadata).ToArray(),
                        ["has_more"] = false,
                    });
                    return;

                case "/2/files/upload":
                {
                    if (_PathOf(sName) == null)
                    {
                        _DropboxError(r, 400, "path/malformed_path/");
                        return;
                    }
                    // The mode and autorename arguments are ignored and an existing file is always
                    // overwritten; Dropbox's default mode, add, fails on an existing name instead.
                    DateTime dtModified = _ParseIsoTime(_JsonString(aArg, "client_modified"), _NowSeconds());
                    _WriteFile(sName, r.Body(), dtModified);
                    r.Json(200, _DropboxMetadata(sName));
                    return;
                }

                case "/2/files/download":
                    if (!_Exists(sName))
                    {
                        _DropboxError(r, 409, "path/not_found/");
                        return;
                    }
                    // Only the bytes are returned. Dropbox also returns the file's metadata as
                    // JSON in the Dropbox-API-Result response header, which this stub does not
                    // set.
                    r.Bytes(200, System.IO.File.ReadAllBytes(_PathOf(sName)));
                    return;

                case "/2/files/delete_v2":
                {
                    if (!_Exists(sName))
                    {
                        _DropboxError(r, 409, "path_lookup/not_found/");
                        return;
                    }
                    Dictionary<string, object> aMetadata = _DropboxMetadata(sName);
                    _DeleteFile(sName);
                    r.Json(200, new Dictionary<string, object> { ["metadata"] = aMetadata });
                    return;
                }
            }
            r.Status(404);
        }

        private Dictionary<string, object> _DropboxMetadata(string sName)
        {
            // There is no rev, and server_modified just repeats client_modified. Dropbox always
            // includes rev and sets server_modified to its own upload time.
            string sModified = _IsoTime(_Modified(sName), false);
            return new Dictionary<string, object>
            {
                [".tag"] = "file",
                ["name"] = sName,
                ["path_lower"] = "/" + sName.ToLowerInvariant(),
                ["path_display"] = "/" + sName,
                ["id"] = "id:" + _IdOf(sName),
                ["client_modified"] = sModified,
                ["server_modified"] = sModified,
                ["size"] = _Size(sName),
                ["is_downloadable"] = true,
            };
        }

        private static void _DropboxError(Req r, int nStatus, string sSummary)
        {
            string[] vsTags = sSummary.TrimEnd('/').Split('/');
            r.Json(nStatus, new Dictionary<string, object>
            {
                ["error_summary"] = sSummary + ".",
                ["error"] = new Dictionary<string, object>
                {
                    [".tag"] = vsTags[0],
                    [vsTags[0]] = new Dictionary<string, object> { [".tag"] = vsTags[1] },
                },
            });
        }
    }
}
