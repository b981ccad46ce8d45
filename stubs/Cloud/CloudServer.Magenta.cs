// Part of the stand-in of the cloud hosts (CloudServer.cs): MagentaCLOUD (magentacloud.de), a Nextcloud:
// the OCS user and app password endpoints and WebDAV (remote.php/dav/files/<ANID>/<app folder>) on the
// folder's files, as CloudMagenta calls them.
using System;
using System.Collections.Generic;
using System.Text;

namespace CloudHost
{
    public partial class CloudServer
    {
        /// <summary>The account id (ANID) and e-mail address the OCS user endpoint reports.</summary>
        private const string MAGENTA_ANID = "120049010000000001234567";
        private const string MAGENTA_EMAIL = "magenta.user@example.com";

        private const string DAV_FILES = "/remote.php/dav/files/";

        // A new account has no app folder until MKCOL makes it (or files are there).
        private bool m_fDavFolderMade;

        private void _Magenta(Req r)
        {
            if (r.Path.StartsWith("/ocs/"))
                _MagentaOcs(r);
            else if (r.Path.StartsWith(DAV_FILES))
                _MagentaDav(r);
            else
                r.Status(404);
        }

        private void _MagentaOcs(Req r)
        {
            if (r.Method != "GET")
            {
                r.Status(405);
                return;
            }
            if (_Bearer(r) == null)
                return;
            if (r.Header("OCS-APIRequest") != "true")     // Nextcloud refuses OCS calls without it
            {
                r.Status(401);
                return;
            }

            Dictionary<string, object> aData;
            if (r.Path == "/ocs/v1.php/cloud/user")
                aData = new Dictionary<string, object> { ["id"] = MAGENTA_ANID, ["email"] = MAGENTA_EMAIL, ["display-name"] = "Magenta User" };
            else if (r.Path == "/ocs/v1.php/core/getapppassword")
                aData = new Dictionary<string, object> { ["apppassword"] = _NewSecret("app") };
            else
            {
                r.Status(404);
                return;
            }
            r.Json(200, new Dictionary<string, object>
            {
                ["ocs"] = new Dictionary<string, object>
                {
                    ["meta"] = new Dictionary<string, object> { ["status"] = "ok", ["statuscode"] = 100, ["message"] = "OK" },
                    ["data"] = aData,
                },
            });
        }

        private void _MagentaDav(Req r)
        {
            // WebDAV takes the e-mail address and the app password (Basic); without them, a challenge.
            string sAuth = r.Header("Authorization") ?? "";
            // Any Basic credentials pass, because they are never compared with the e-mail address
            // or an issued app password; Nextcloud answers wrong ones with 401.
            if (!sAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                r.AddHeader("WWW-Authenticate", "Basic realm=\"MagentaCLOUD\", charset=\"UTF-8\"");
                r.Status(401);
                return;
            }

            // <ANID>/<app folder>[/<file name>]
            string[] vsParts = r.Path.Substring(DAV_FILES.Length).TrimEnd('/').Split('/');
            if (vsParts[0] != MAGENTA_ANID || vsParts.Length < 2 || vsParts.Length > 3)
            {
                r.Status(404);
                return;
            }
            // Every app folder name under the ANID maps to the same set of files and the same
            // m_fDavFolderMade flag, whereas Nextcloud keeps each folder apart.
            string sFolderHref = DAV_FILES + MAGENTA_ANID + "/" + vsParts[1] + "/";
            bool fFolderExists = m_fDavFolderMade || _FileNames().Length > 0;

            if (vsParts.Length == 2)
            {
                switch (r.Method)
                {
                    case "MKCOL":
                        if (fFolderExists)
                            r.Status(405);
                        else
                        {
                            m_fDavFolderMade = true;
                            r.Status(201);
                        }
                        return;

                    // The Depth header and the requested properties are ignored. The folder and
                    // all of its files come back with these fixed properties even for Depth 0,
                    // which in Nextcloud returns the folder alone.
                    case "PROPFIND":        // Depth 1: the folder and its files
                        if (!fFolderExists)
                        {
                            r.Status(404);
                            return;
                        }
                        StringBuilder sb = new StringBuilder();
                        sb.Append(_DavFolderResponse(sFolderHref));
                        foreach (string sName in _FileNames())
                            sb.Append(_DavFileResponse(sFolderHref, sName));
                        r.Text(207, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:multistatus xmlns:d=\"DAV:\">" + sb + "</d:multistatus>", "application/xml");
                        return;
                }
                // A DELETE or MOVE of the app folder, which Nextcloud carries out, gets 405 here.
                r.Status(405);
                return;
            }

            string sFile = Uri.UnescapeDataString(vsParts[2]);
            if (_PathOf(sFile) == null || !fFolderExists)
            {
                r.Status(_PathOf(sFile) == null ? 400 : 409);
                return;
            }
            switch (r.Method)
            {
                case "PUT":
                {
                    bool fExisted = _Exists(sFile);
                    DateTime dtNow = _NowSeconds();
                    _WriteFile(sFile, r.Body(), dtNow);
                    // Only a Date header is sent; Nextcloud also returns the file's new ETag on
                    // PUT.
                    r.AddHeader("Date", dtNow.ToString("r"));
                    r.Status(fExisted ? 204 : 201);
                    return;
                }

                case "GET":
                    if (!_Exists(sFile))
                        r.Status(404);
                    else
                        r.Bytes(200, System.IO.File.ReadAllBytes(_PathOf(sFile)));
                    return;

                case "DELETE":
                    r.Status(_DeleteFile(sFile) ? 204 : 404);
                    return;
            }
            // PROPFIND on a single file ends here with 405, where Nextcloud returns the file's
            // properties with 207.
            r.Status(405);
        }

        private static string _DavFolderResponse(string sHref)
        {
            return "<d:response><d:href>" + sHref + "</d:href><d:propstat><d:prop>"
                + "<d:resourcetype><d:collection/></d:resourcetype>"
                + "</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>";
        }

        private string _DavFileResponse(string sFolderHref, string sName)
        {
            return "<d:response><d:href>" + sFolderHref + Uri.EscapeDataString(sName) + "</d:href><d:propstat><d:prop>"
                + "<d:resourcetype/>"
                + "<d:getlastmodified>" + _Modified(sName).ToString("r") + "</d:getlastmodified>"
                + "<d:getcontentlength>" + _Size(sName) + "</d:getcontentlength>"
                + "<d:getcontenttype>application/octet-stream</d:getcontenttype>"
                + "</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>";
        }
    }
}
