/*
 * Serves the start page and a small set of JSON endpoints: it links the app to Dropbox through an
 * OAuth code flow and keeps a list of allowed origins. The Dropbox token is read from writable app
 * configuration and saved back to it, and a successful link also refreshes the root directory
 * repository. Allowed origins live one per line in hosts.txt under the local application data
 * folder. AddHost and RemoveHost change that file and the "Public" CORS policy together, so
 * origins take effect without a restart. The domain actions read the current list through GetHosts
 * before deciding whether to add.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using Newtonsoft.Json;
using RENNEDOR.Start.Models;
using RENNEDOR.Start.Models.RootDirectories;
using RENNEDOR.Start.Models.RennedorCore;
using System.IO;
using Microsoft.Extensions.Options;
using Serilog;
using Dropbox.Api;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;
using Awesome.Net.WritableOptions;
using Microsoft.AspNetCore.Cors;

namespace RENNEDOR.Start.Controllers
{
    public class HomeController : Controller
    {

        private readonly SlideHelper slideHelper;
        /// <summary>
        /// Writable options: Value reads the current settings, and Update persists a change, as
        /// Auth does with the new access token.
        /// </summary>
        private readonly IWritableOptions<AppConfiguration> appConfiguration;
        private readonly RootDirectoriesRepository rdRepository;
        private readonly TransferQueue uploadQueue;
        /// <summary>
        /// Looks up CORS policies by name; origins added to or removed from the "Public" policy
        /// here apply to later requests.
        /// </summary>
        private readonly ICorsPolicyAccessor corsPolicyAccessor;

        public HomeController(IWritableOptions<AppConfiguration> options, RootDirectoriesRepository rdRepository, TransferQueue queue, SlideHelper slideHelper, ICorsPolicyAccessor corsPolicyAccessor)
        {
            appConfiguration = options;
            this.rdRepository = rdRepository;
            this.uploadQueue = queue;
            this.slideHelper = slideHelper;
            this.corsPolicyAccessor = corsPolicyAccessor;
        }

        public IActionResult Index()
        {
            // The view receives the stored token as is; Connect treats a null or empty value as
            // not yet linked.
            ViewBag.DropboxAccessToken = appConfiguration.Value.DropboxAccessToken;
            return View();
        }

        public ViewResult Transfer(string slidePath, int? isUpload)
        {
            ViewBag.Slidepath = slidePath;
            ViewBag.IsUpload = isUpload;
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Prefers the id of the current diagnostic activity and falls back to the per-request
            // trace identifier when no activity is running.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        public ActionResult Connect()
        {
            // https://www.dropbox.com/lp/developers/reference/getting-started
            if (!String.IsNullOrEmpty(appConfiguration.Value.DropboxAccessToken))
            {
                // A stored token skips the OAuth flow entirely, so linking again requires clearing
                // the token first.
                return RedirectToAction("Index");
            }

            // A fresh random state for each attempt, formatted as 32 hex digits without hyphens,
            // is passed through to the authorize URI.
            var state = Guid.NewGuid().ToString("N");

            // Builds the authorize URL for the code flow; the redirect target is the absolute URL
            // of Auth built from the current scheme, and Auth must send this same URI when
            // exchanging the code.
            var url = DropboxOAuth2Helper.GetAuthorizeUri(
                OAuthResponseType.Code,
                appConfiguration.Value.DropboxAppKey,
                Url.Action("Auth", "Home", null, Request.Scheme),
                state: state
            );

            return new RedirectResult(url.ToString());
        }

        public async Task<ActionResult> Auth(string code, string state)
        {
            // https://www.dropbox.com/lp/developers/reference/getting-started
            try
            {
                // Exchanges the returned code for an access token using the app key and secret;
                // the redirect URI is rebuilt exactly as in Connect so the two match.
                var response = await DropboxOAuth2Helper.ProcessCodeFlowAsync(
                    code,
                    appConfiguration.Value.DropboxAppKey,
                    appConfiguration.Value.DropboxSecret,
                    Url.Action("Auth", "Home", null, Request.Scheme),
                                                            null
                );

                // Save new dropbox access token
                appConfiguration.Update((u) => u.DropboxAccessToken = response.AccessToken);

                // Refresh root directories list
                rdRepository.RefreshRootDirectories(response.AccessToken);

                return RedirectToAction("Index");
            }
            catch (Exception e)
            {
                // Any failure is only logged and the user lands on Index; the token keeps its
                // previous value unless the failure came after Update.
                Log.Logger.Error(e, "Cannot connect to dropbox");
                return RedirectToAction("Index");
            }
        }

        public IActionResult AllowDomain(string host)
        {
            // A null or empty host sends the caller to the Error action instead of rendering the
            // partial view.
            if (String.IsNullOrEmpty(host))
            {
                return RedirectToAction("Error");
            }
            ViewBag.Host = host;
            return PartialView();
        }

        [EnableCors("Private")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult AddDomain(HostRequestModel model)
        {
            ResultViewModel result;
            string method = model.Method;
            string domain = model.Domain;

            // Both parts are required; nothing is read or written when either one is null or
            // empty.
            if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(domain))
            {
                result = new ResultViewModel { Message = "Parameters cannot be empty!", Success = false };
                return Json(result);
            }
            IList hosts = GetHosts();

            // If delimiter isn't "http(s)://" -> just add http://www.Domain
            if (method != "http(s)://")
            {
                string host = method + domain.TrimEnd('/');
                if (hosts.Contains(host))
                {
                    result = new ResultViewModel { Message = "Domain already exists!", Success = false };
                    return Json(result);
                }
                else
                {
                    if (AddHost(host))
                    {
                        result = new ResultViewModel { Message = "Domain added successfully!", Success = true };
                    }
                    else
                        result = new ResultViewModel { Message = "Adding domain failed", Success = false };

                    return Json(result);
                }
            }
            // If delimiter is "http(s)://" -> add both http://www.Domain and https://www.Domain
            else
            {
                // In the both-schemes case, each of the two origins is added unless already
                // listed. If an add fails the method returns at once, and any origin added before
                // that stays in the file and the policy. The domain is not trimmed in this branch.
                int countExisting = 0;
                List<string> domains = new List<string>();
                domains.Add("http://" + domain);
                domains.Add("https://" + domain);

                foreach (string d in domains)
                {
                    if (hosts.Contains(d))
                    {
                        countExisting++;
                    }
                    else
                    {
                        if (!AddHost(d))
                        {
                            result = new ResultViewModel { Message = "Adding domain failed", Success = false };
                            return Json(result);
                        }
                    }
                }
                // Only when both origins were already present is the request a duplicate; with one
                // present, the other is added and the result is success, e.g. a list holding just
                // the http form gains the https form.
                if (countExisting == 2)
                {
                    result = new ResultViewModel { Message = "Domain already exists!", Success = false };
                    return Json(result);
                }
                else
                {
                    result = new ResultViewModel { Message = "Domain added successfully!", Success = true };
                    return Json(result);
                }
            }
        }

        [EnableCors("Private")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult AddAllowedDomain(string host)
        {
            ResultViewModel result;
            IList hosts = GetHosts();

            // Trailing slashes are trimmed so the check and the stored line use the same form as
            // AddDomain's single-scheme case.
            host = host.TrimEnd('/');
            // Loopback and local host names, and one fixed domain, are refused with the same
            // duplicate message as a listed host, although they are never written to the file.
            if (hosts.Contains(host) || host.Contains("127.0.0.1") || host.Contains("localhost") || host.Contains("obsarix.com"))
            {
                result = new ResultViewModel { Message = "Domain already exists!", Success = false };
                return Json(result);
            }
            else
            {
                if (AddHost(host))
                {
                    result = new ResultViewModel { Message = "Domain added successfully!", Success = true };
                }
                else
                    result = new ResultViewModel { Message = "Adding domain failed", Success = false };

                return Json(result);
            }
        }

        [EnableCors("Private")]
        [HttpGet]
        public JsonResult GetAllowedDomains()
        {
            // Returns the raw lines as a JSON array; an unreadable or missing file gives an empty
            // array.
            IList hosts = GetHosts();
            return Json(hosts);
        }

        [EnableCors("Private")]
        [HttpPost]
        public JsonResult RemoveDomain(string host)
        {
            ResultViewModel result;
            // False covers both a host that is not in the list and any read or write error; the
            // message does not tell them apart.
            if (RemoveHost(host))
            {
                result = new ResultViewModel { Message = "Domain removed successfully!", Success = true };
            }
            else
                result = new ResultViewModel { Message = "Unable to remove domain!", Success = false };

            return Json(result);
        }

        [EnableCors("Private")]
        [HttpPost]
        [ActionName("AddMyObsarixToken")]
        public JsonResult AddMyObsarixToken(string token)
        {
            ResultViewModel result;
            try
            {
                string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var appDataDir = Path.Combine(localDir, "RENNEDOR.start.data");
                // Append is false, so the file holds only the latest token. The data folder must
                // already exist, since StreamWriter does not create directories, and any such
                // error becomes the failure result.
                using (var file = new StreamWriter(Path.Combine(appDataDir, "token"), false))
                {
                    file.WriteLine(token);
                }
                result = new ResultViewModel { Message = "MyObsarix token added successfully!", Success = true };
            }
            catch
            {
                result = new ResultViewModel { Message = "Adding MyObsarix token failed", Success = false };
            }
            return Json(result);
        }

        private IList GetHosts()
        {
            List<string> hosts = new List<string>();
            // Every exception is swallowed, so a missing folder or file yields an empty list, and
            // a read error partway through yields the lines read so far.
            try
            {
                string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var appDataDir = Path.Combine(localDir, "RENNEDOR.start.data"); // hosts file in .data folder
                using (var file = new StreamReader(Path.Combine(appDataDir, "hosts.txt")))
                {
                    string host;
                    while ((host = file.ReadLine()) != null)
                    {
                        hosts.Add(host);
                    }
                }

            }
            catch { }
            return hosts;
        }

        private bool AddHost(string host)
        {
            try
            {
                string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDataDir = Path.Combine(localDir, "RENNEDOR.start.data"); // hosts file in .data folder
                // Appends one line, and the policy is updated only after the write succeeds.
                using (var file = new StreamWriter(Path.Combine(appDataDir, "hosts.txt"), true))
                {
                    file.WriteLine(host);
                }
                // Update Cors policy dynamically at run-time
                corsPolicyAccessor.GetPolicy("Public").Origins.Add(host);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private bool RemoveHost(string host)
        {
            try
            {
                string localDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var appDataDir = Path.Combine(localDir, "RENNEDOR.start.data"); // hosts file in .data folder
                List<string> hosts = new List<String>();
                using (var file = new StreamReader(Path.Combine(appDataDir, "hosts.txt")))
                {
                    string hostLine;
                    while ((hostLine = file.ReadLine()) != null)
                    {
                        hosts.Add(hostLine);
                    }
                }

                // IndexOf matches the first exact, case-sensitive line, so only one copy of a
                // duplicated host is removed.
                var removeIndex = hosts.IndexOf(host);
                if (removeIndex < 0)
                {
                    return false; // Could not find host
                }
                // The policy origin is removed before the file is rewritten, so if the rewrite
                // throws, false is returned with the origin already dropped from the policy.
                hosts.RemoveAt(removeIndex);

                // Update Cors policy dynamically at run-time
                corsPolicyAccessor.GetPolicy("Public").Origins.Remove(host);

                // Rewrites the whole file without append, dropping blank or whitespace-only lines
                // along the way.
                using (var sw = new StreamWriter(Path.Combine(appDataDir, "hosts.txt")))
                {
                    foreach (string hostLine in hosts)
                    {
                        if (!String.IsNullOrWhiteSpace(hostLine))
                        {
                            sw.WriteLine(hostLine);
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
