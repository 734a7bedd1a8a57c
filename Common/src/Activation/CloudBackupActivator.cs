/*
 * Talks to the backup licence service. Each API call builds a CloudBackupRequest naming its method
 * and params, posts it as JSON through PrepareServiceUrl to the one endpoint with client version,
 * OS and language headers, and blocks on .Result for the typed reply. Failed calls are logged and
 * turned into a fallback such as null, an empty list or a result marked Failed. The exceptions are
 * HTTP 409 in Activate and HTTP 401 in Login, which are rethrown as their own exception types.
 * ExpireInfo builds on Info and Config, and Notify encodes a context string that ImapErrorsHistory
 * later decodes to find IMAP records.
 */
using Common.Logging;
using Common.Server;
using Common.Utility;
using Flurl.Http;
using Prisafen.CloudBackup.Common.Encryption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Prisafen.CloudBackup.Common.Activation
{
    using Utility = global::Common.Utility.Utility;

    public class CloudBackupActivator : IActivator
    {
        static readonly string LOGTAG = Log.LogTagFromType<CloudBackupActivator>();

        /// <summary>
        /// Days before ValidTo at which ExpireInfo starts raising its soon flags; with both
        /// constants at 10, ExpireSoon and TrialExpireSoon always come out equal.
        /// </summary>
        private const int ServiceExpiresSoonNotifyDaysBefore = 10;
        private const int TrialServiceExpiresSoonNotifyDaysBefore = 10;

        /// <summary>
        /// PrepareContext writes this marker into the notify context and IsContextImapRelated
        /// searches for it, so both sides depend on the same text.
        /// </summary>
        private static readonly string IMAP_TAG = "IS_IMAP";

        /// <summary>
        /// Built once when the type loads; every call posts to this single URL, and the API method
        /// travels in the request body rather than the path.
        /// </summary>
        private static readonly string ServiceUrl = string.Format("https://api.{0}:443/backup/1.0", CloudBackupApp.CloudBackupAppBackendDomain);

        /// <summary>
        /// Registers the activation code, then turns the returned FTP address, login and password
        /// into an FTP URL that is encrypted with passwordSalt for TargetUrl. The end date is
        /// counted from the server's time when a serviceId is given and Config answers, otherwise
        /// from the local clock. Any failure gives Valid false with the exception text, except HTTP
        /// 409, which escapes as TrialAlreadyUsedException.
        /// </summary>
        public ActivationInfo Activate(string activationCode, string serviceId, string installationId,
          string passwordSalt)
        {

            var request = new CloudBackupRequest<RegisterParams>(Method.Register)
            {
                Params = new RegisterParams()
                {
                  ActivationCode = activationCode,
                  InstallationId = installationId,
                  ServiceId = serviceId
                }
            };
            try
            {
                var response = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<ActivationResponse>>().Result;
                // Local time is only the fallback start; with a non-blank serviceId, the Config
                // reply's time replaces it, so the end date follows the server's clock.
                var endDate = DateTime.Now;
                if (!String.IsNullOrWhiteSpace(serviceId))
                {
                    var config = Config(serviceId, installationId);
                    if (config != null)
                    {
                        endDate = config.CurrentDateTime;
                    }
                }

                // EndDate is 30 days after the chosen start, so a start at 09:00 gives 09:00
                // thirty days later. If the reply has no Response, the dereference below throws
                // and the catch reports Valid false.
                return new ActivationInfo
                {
                    EndDate = endDate.AddDays(30),
                    Name = serviceId,
                    Valid = true,
                    TargetUrl =
                      new CloudBackupEncryption().EncryptTargetUrl(
                        string.Format("ftp://{0}/$dir$?auth-username={1}&auth-password={2}&use-ssl=true&ftp-passive=true",
                          response.Response.FtpAddress,
                          response.Response.Login, response.Response.Password), passwordSalt)
                };
            } catch (Exception exception)
            {
                // Logging happens first, so a 409 is logged before ThrowIfTrialAlreadyUsed turns
                // it into an exception; only other failures reach the Valid false result.
                Log.WriteErrorMessage(LOGTAG, "Activate", exception, "Activation failed: {0}", exception.Message);
                ThrowIfTrialAlreadyUsed(exception);
                return new ActivationInfo {Valid = false, Message = exception.Message};
            }
        }

        /// <summary>
        /// Looks at InnerException because blocking on .Result wraps the Flurl failure in an
        /// AggregateException; a 409 status there becomes TrialAlreadyUsedException, and anything
        /// else returns without effect.
        /// </summary>
        private void ThrowIfTrialAlreadyUsed(Exception e)
        {
            if (e.InnerException != null && e.InnerException is FlurlHttpException && ((FlurlHttpException)e.InnerException).StatusCode == 409)
            {
                throw new TrialAlreadyUsedException();
            }
        }

        /// <summary>
        /// Returns false when Login gives null, which covers every failure except 401. It also
        /// returns false when the reply has an error text and its status is not 202 Accepted, so an
        /// error text with a 202 still counts as logged in. A 401 surfaces as
        /// CloudBackupUnauthorizedException thrown from Login and is not caught here.
        /// </summary>
        public bool IsLoggedIn(string serviceId, string installationId)
        {
            var response = Login(serviceId, installationId);
            if (response == null || (!string.IsNullOrWhiteSpace(response.Error) && !HttpStatusCode.Accepted.Equals(response.Response.HttpStatusCode)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the parsed reply with the real HTTP status copied in, null on most failures, and
        /// throws CloudBackupUnauthorizedException on 401.
        /// </summary>
        public CloudBackupResponse<LoginResponse> Login(string serviceId, string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.Login)
            {
                Params = new BaseParams()
                {
                    InstallationId = installationId,
                    ServiceId = serviceId
                }
            };
            try
            {
                // The post task is kept so that its HTTP status can be copied onto the reply,
                // which has no JSON field for it; by the time ReceiveJson has finished,
                // task.Result is already complete.
                var task = PrepareServiceUrl().PostJsonAsync(request);
                var result = task.ReceiveJson<CloudBackupResponse<LoginResponse>>().Result;
                result.Response.HttpStatusCode = (HttpStatusCode)task.Result.StatusCode;
                return result;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "Login", exception, "Login failed: {0}", exception.Message);
                CheckAuthorizationException(exception);
                return null;
            }
        }

        /// <summary>
        /// Params is typed as BaseParams but holds a DescriptionParams; Newtonsoft writes the
        /// runtime type's properties, so desc is sent too. Failures are only logged, so the caller
        /// cannot tell whether the description was stored.
        /// </summary>
        public void SetDescription(string serviceId, string installationId, string description)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.SetDescription)
            {
                Params = new DescriptionParams
                {
                    InstallationId = installationId,
                    ServiceId = serviceId,
                    Description = description
                }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse>().Result;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "SetDescription", exception, "SetDescription failed: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Shorthand for Notify with error false and no context, so the context field is sent as
        /// null.
        /// </summary>
        public void NotifySuccess(string serviceId, string installationId, NotifyAction action, string name,
          DateTime startTime, DateTime endTime)
        {
            Notify(serviceId, installationId, action, name, startTime, endTime, false, null);
        }

        /// <summary>
        /// Sends one action report, with PrepareContext turning the optional context into a Base64
        /// string or null. The call returns nothing and only logs failures, so reports can be lost
        /// silently.
        /// </summary>
        public void Notify(string serviceId, string installationId, NotifyAction action, string name, DateTime startTime, DateTime endTime, bool error, NotificationContextData context)
        {
            var request = new CloudBackupRequest<NotifyParams>(Method.Notify)
            {
                Params = new NotifyParams
                {
                    InstallationId = installationId,
                    ServiceId = serviceId,
                    Action = action,
                    BeginTime = startTime,
                    EndTime = endTime,
                    Error = error,
                    Name = name,
                    Context = PrepareContext(context)
                }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse>().Result;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "Notify", exception, "Notify failed: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Returns the service's validity date, quota and flags. On failure it returns a BackupInfo
        /// with Failed set and an empty quota, and Flags left null, so callers must check Failed
        /// before reading Flags.
        /// </summary>
        public BackupInfo Info(string serviceId, string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.Info)
            {
              Params = new BaseParams()
              {
                InstallationId = installationId,
                ServiceId = serviceId
              }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<BackupInfo>>().Result;
                return result.Response;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "Info", exception, "Info failed: {0}", exception.Message);
                var result = new BackupInfo
                {
                    Quota = new BackupQuota(),
                    Failed = true
                };
                // Only a FlurlHttpException wrapped by .Result can carry a reply body; any other
                // failure leaves ServiceOutdated false.
                if (exception.InnerException != null && exception.InnerException is FlurlHttpException)
                {
                    // Reads the error body to tell an outdated service apart from other failures;
                    // this blocks the thread as well. A body that is not JSON, such as a proxy's
                    // error page, tells of no outdated service.
                    var task = ((FlurlHttpException) exception.InnerException).GetResponseJsonAsync<CloudBackupResponseResult>();
                    try
                    {
                        result.ServiceOutdated = task.Result?.Error == "ServiceOutdated";
                    }
                    catch (Exception)
                    {
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Turns Info and Config into expiry flags. For example, ValidTo five days ahead gives
        /// daysToExpire 5, so Expired is false and both soon flags are true (5 ≤ 10). ValidTo one
        /// day back gives -1, so Expired is true and the soon flags are false.
        /// </summary>
        public ExpireInfo ExpireInfo(string serviceId, string installationId)
        {
            // Empty ids short-circuit to Failed without any network call.
            if (string.IsNullOrEmpty(serviceId) || (string.IsNullOrEmpty(installationId)))
            {
                return new ExpireInfo()
                {
                    Failed = true
                };
            }
            var info = Info(serviceId, installationId);
            var startTime = DateTime.Now;
            // A whitespace-only serviceId passes the guard above but skips Config here, so it
            // keeps the local time.
            if (!String.IsNullOrWhiteSpace(serviceId))
            {
                var config = Config(serviceId, installationId);
                if (config != null)
                {
                    startTime = config.CurrentDateTime;
                }
            }
            var dtValidTo = startTime;
            // On a failed Info, ValidTo is one day before the start time, and Expired is set only
            // when the server reported ServiceOutdated.
            if (info.Failed)
            {
                return new ExpireInfo()
                {
                    Failed = true,
                    Expired = info.ServiceOutdated,
                    ExpireSoon = false,
                    ValidTo = dtValidTo.AddDays(-1)
                };
            }
            // A reply without valid_to leaves DateTime.MinValue; the start time is then kept, so
            // daysToExpire is near zero and the result hinges on how server time compares with
            // local time.
            if (info.ValidTo != DateTime.MinValue)
            {
                dtValidTo = info.ValidTo;
            }
            // Measured against the local clock, even when the start time came from the server.
            var daysToExpire = dtValidTo.Subtract(DateTime.Now).TotalDays;
            var expired = daysToExpire <= 0;
            return new ExpireInfo
            {
                Expired = expired,
                ExpireSoon = daysToExpire <= ServiceExpiresSoonNotifyDaysBefore && !expired,
                TrialExpireSoon = daysToExpire <= TrialServiceExpiresSoonNotifyDaysBefore && !expired,
                ValidTo = dtValidTo,
                TestService = info.Flags.Test,
                TrialService = info.Flags.Trial
            };
        }

        /// <summary>
        /// On failure it returns a StatsResponse whose Quota has an empty daily list, so callers
        /// can enumerate it without a null check.
        /// </summary>
        public StatsResponse Stats(string serviceId, string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.GetStats)
            {
              Params = new BaseParams
              {
                InstallationId = installationId,
                ServiceId = serviceId
              }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<StatsResponse>>().Result;
                return result.Response;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "Stats", exception, "Stats failed: {0}", exception.Message);
                return new StatsResponse { Quota = new Quota() };
            }
        }
        
        /// <summary>
        /// Asks History to include errored records, then keeps those whose decoded context holds
        /// IMAP_TAG.
        /// </summary>
        public List<HistoryRecord> ImapErrorsHistory(string serviceId, string installationId)
        {
            return History(serviceId, installationId, true).Where(x => IsContextImapRelated(x.Context)).ToList();
        }

        /// <summary>
        /// withErrors is passed through as with_errors; a failed call gives an empty list, which
        /// looks the same as having no history.
        /// </summary>
        public List<HistoryRecord> History(string serviceId, string installationId, bool withErrors = false)
        {
            var request = new CloudBackupRequest<GetRecordsParams>(Method.GetRecords)
            {
              Params = new GetRecordsParams()
              {
                InstallationId = installationId,
                ServiceId = serviceId,
                WithErrors = withErrors
              }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<List<HistoryRecord>>>().Result;
                return result.Response;
            } catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "History", exception, "History failed: {0}", exception.Message);
                return new List<HistoryRecord>();
            }
        }
        
        /// <summary>
        /// Success is judged only by the call not throwing; an HTTP error status makes Flurl throw,
        /// which gives false.
        /// </summary>
        public bool ValidateToken(string serviceId, string installationId, string oneTimeToken, TokenContext context)
        {
            var request = new CloudBackupRequest<ValidateTokenParams>(Method.ValidateToken)
            {
                Params = new ValidateTokenParams()
                {
                    InstallationId = installationId,
                    ServiceId = serviceId,
                    OneTimeToken = oneTimeToken,
                    Context = context
                }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse>().Result;
                return true;
            }
            catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "ValidateToken", exception, "ValidateToken failed: {0}", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the server's time and grace period, or null on failure, which Activate and
        /// ExpireInfo treat as a signal to use the local clock.
        /// </summary>
        public ConfigResponse Config(string serviceId, string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.GetConfig)
            {
              Params = new BaseParams()
              {
                InstallationId = installationId,
                ServiceId = serviceId
              }
            };
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<ConfigResponse>>().Result;
                return result.Response;
            }
            catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "Config", exception, "Config failed: {0}", exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends no service id; the null tid is dropped from the JSON by BaseParams'
        /// NullValueHandling.Ignore.
        /// </summary>
        public string GenerateTrialToken(string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.GenerateTrialToken)
            {
                Params = new BaseParams()
                {
                    InstallationId = installationId,
                }
            };
            return TokenCall(request);
        }

        /// <summary>
        /// Same token path as GenerateTrialToken, but the service id is included.
        /// </summary>
        public string GeneratePaymentToken(string serviceId, string installationId)
        {
            var request = new CloudBackupRequest<BaseParams>(Method.GeneratePaymentToken)
            {
                Params = new BaseParams()
                {
                    InstallationId = installationId,
                    ServiceId = serviceId
                }
            };
            return TokenCall(request);
        }

        /// <summary>
        /// Returns the token from the reply, or null on any failure, including a reply without a
        /// Response.
        /// </summary>
        private string TokenCall(CloudBackupRequest<BaseParams> request)
        {
            try
            {
                var result = PrepareServiceUrl().PostJsonAsync(request).ReceiveJson<CloudBackupResponse<TokenResponse>>().Result;
                return result.Response.Token;
            }
            catch (Exception exception)
            {
                Log.WriteErrorMessage(LOGTAG, "TokenCall", exception, "TokenCall failed: {0}", exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh request with headers on each call, so the version and OS strings are
        /// recomputed every time.
        /// </summary>
        private Flurl.Http.IFlurlRequest PrepareServiceUrl()
        {          
            return ServiceUrl
                .WithHeader("Content-type", "application/json")
                .WithHeader("X-NA-ClientVersion", GetVersion())
                .WithHeader("X-NA-ClientOsVersion", GetOsNameAndPlatform())
                .WithHeader("X-NA-ClientLang", CloudBackupApp.CloudBackupAppCultureName);
        }

        /// <summary>
        /// Returns the OS description, a ';' and a short platform label, cut to 128 characters. A
        /// client that matches none of the three platforms gets "Unknown" alone, without the OS
        /// description.
        /// </summary>
        private string GetOsNameAndPlatform()
        {
            var platform = "";
            if (global::Common.Platform.IsClientWindows)
            {
                platform = "Win";
            }
            else
            {
                // OSX is tested before Posix, so a client that matches both is labelled Mac.
                if (global::Common.Platform.IsClientOSX)
                {
                    platform = "Mac";
                }
                else
                {
                    if (global::Common.Platform.IsClientPosix)
                    {
                        platform = "Linux";
                    }
                    else
                    {
                        return "Unknown";
                    }
                }
            }

            string result =   String.Format("{0};{1}", RuntimeInformation.OSDescription, platform);
            return result.Substring(0, Math.Min(result.Length, 128));
        }

        /// <summary>
        /// Reads the file version of the process's entry assembly, so it reports the host program's
        /// version and not this library's.
        /// </summary>
        public string GetVersion()
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Same unwrapping as ThrowIfTrialAlreadyUsed, but for status 401; any other exception
        /// returns without effect.
        /// </summary>
        public void CheckAuthorizationException(Exception exception)
        {
            if (exception.InnerException != null && exception.InnerException is FlurlHttpException && ((FlurlHttpException)exception.InnerException).StatusCode == 401)
            {
                throw new CloudBackupUnauthorizedException();
            }
        }

        /// <summary>
        /// Joins the available facts with ", ", cuts the result to 512 characters and
        /// Base64-encodes its UTF-8 bytes. For example, IsImap true plus a backup size gives
        /// "IS_IMAP, Backup size: …" before encoding. A null or empty context gives null.
        /// </summary>
        private string PrepareContext(NotificationContextData context)
        {
            string result = "";
            List<string> metadata=new List<string>();
            if (context != null)
            {
                // IMAP_TAG is added first, so the 512-character cut below can never remove it.
                if (context.IsImap.HasValue && context.IsImap.Value)
                {
                    metadata.Add(IMAP_TAG);
                }
                if (context.BackupSize.HasValue)
                {
                    metadata.Add(String.Format("Backup size: {0}", Utility.FormatSizeString(context.BackupSize.Value)));
                }
                if (context.BlockSize.HasValue)
                {
                    metadata.Add(String.Format("Block size: {0}", Utility.FormatSizeString(context.BlockSize.Value)));
                }
                if (context.RestoreSize.HasValue)
                {
                    metadata.Add(String.Format("Restore size: {0}", Utility.FormatSizeString(context.RestoreSize.Value)));
                }
                if (context.Error != null)
                {
                    metadata.Add(String.Format("Error: {0}", context.Error.FormatMessages()));
                }
            }
            if (metadata.Any())
            {
                result = String.Join(", ", metadata);
            }
            // With no metadata the context becomes null rather than an empty Base64 string.
            if (String.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            // The cut counts characters, not bytes, so the encoded size still depends on the UTF-8
            // length of the text.
            string truncatedContext = result.Substring(0, Math.Min(512, result.Length));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(truncatedContext));
        }

        /// <summary>
        /// Reverses PrepareContext's encoding and reports whether the IMAP marker is present; a
        /// null or empty context counts as not IMAP.
        /// </summary>
        private bool IsContextImapRelated(string context)
        {
            if (String.IsNullOrEmpty(context))
            {
                return false;
            }
            string decodedContext = Encoding.UTF8.GetString(Convert.FromBase64String(context));
            if (string.IsNullOrEmpty(decodedContext))
            {
                return false;
            }
            // A plain substring test, so the marker also matches if it appears inside error text.
            return decodedContext.Contains(IMAP_TAG);
        }
    }
}
