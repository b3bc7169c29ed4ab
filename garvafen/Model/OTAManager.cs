/*
 * Checks an online JSON manifest for a newer build and records where to download it.
 * IsOTAAvailable picks the manifest source: a local test file beside the executable, then a test
 * URL, then the production URL. It fetches the manifest synchronously, deserializes it into
 * OTAInfo and compares its four-part version with the running assembly's version. Every step
 * writes the shared static OTAResult. Callers should read OTAResult and the OTA* properties only
 * after IsOTAAvailable has returned.
 */
using garvafen.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace garvafen.Model
{
    public class OTAManager
    {
        /// <summary>
        /// Byte-sized status of the most recent check. It is reset and overwritten by each fetch
        /// and version-compare step below.
        /// </summary>
        public enum OtaResult : byte
        {
            eNoResult = 0,      // no OTA result yet
            eOK = 1,            // OTA check result is OK
            eUptodate = 2,      // the app is up-to-date
            eUpgrading = 3,     // upgrading
            eCancel = 4,        // upgrading cancel by user
            eFormatError = 5,   // JSON format error
            eNetworkError = 6,  // network error
            eServerReject = 7,  // connect to web server ok but reject
            eServerError = 8    // connect to web server return error
        }

        /// <summary>
        /// Production manifest, used when neither test check in IsOTAAvailable returns true.
        /// </summary>
        private static readonly string otaUrl = "https://download.vendor.example/clientOTA/GarvaFen_Windows.json";
        private static readonly string otaTestUrl = "https://download.vendor.example/clientOTA/TEST_GarvaFen_Windows.json";
        /// <summary>
        /// Starts at eNoResult. After a false return it tells an up-to-date build (eUptodate) apart
        /// from a network, server or format failure.
        /// </summary>
        public static OtaResult OTAResult { get; private set; } = OtaResult.eNoResult;
        public static bool IsOTAUpdate { get; private set; } = false;
        /// <summary>
        /// Set only when the server version is newer than the running one, so otherwise it keeps
        /// the value from an earlier call.
        /// </summary>
        public static string OTAVer { get; private set; } = string.Empty;
        /// <summary>
        /// OTASign, OTADownloadURL and OTADownloadFileName are written only on the available path
        /// and are never cleared, so they can hold values from a previous check.
        /// </summary>
        public static string OTASign { get; private set; } = string.Empty;
        public static string OTADownloadURL { get; private set; } = string.Empty;

        public static string OTADownloadFileName { get; private set; } = string.Empty;


        // public method


        public static bool IsOTAAvailable()
        {
            string jsonString;
            // Order sets precedence: a local test file wins over the test URL, which wins over the
            // production URL.
            if (AppTraceSources.IsOtaTestLocalFileExist()) {
                jsonString = GetOTAJsonLocal();
            }
            else if (AppTraceSources.IsOtaTestFileExist()) {
                jsonString = GetOTAJson(otaTestUrl);
            }
            else {
                jsonString = GetOTAJson(otaUrl);
            }

            // Both fetchers leave eOK only when they got content to parse. Any server, network or
            // read error ends here with IsOTAUpdate cleared.
            if (OTAResult != OtaResult.eOK)
            {
                IsOTAUpdate = false;
                return false;
            }

            bool availableOta = false;
            try
            {
                OTAInfo otaInfo = JsonConvert.DeserializeObject<OTAInfo>(jsonString);
                // The overload resets OTAResult and then sets it to eOK, eUptodate or
                // eFormatError. A missing manifest object or field throws here and lands in the
                // catch below.
                availableOta = IsOTAAvailable(otaInfo.StrVersion);
                if (availableOta) {
                    OTASign = otaInfo.StrSignature;
                    OTADownloadURL = otaInfo.StrUrl;

                    Uri result;
                    // The download URL must be absolute. A relative or malformed one is a format
                    // error even though OTASign and OTADownloadURL were already assigned.
                    if (Uri.TryCreate(OTADownloadURL, UriKind.Absolute, out result)) {
                        
                        OTADownloadFileName = Path.GetFileName(result.LocalPath);

                        // A URL whose path ends in a slash yields an empty file name, which is
                        // rejected the same way.
                        if (string.IsNullOrWhiteSpace(OTADownloadFileName)) {
                            OTAResult = OtaResult.eFormatError;
                            availableOta = false;
                        }
                    }
                    else {
                        OTAResult = OtaResult.eFormatError;
                        availableOta = false;
                    }


                }
            }
            catch (Exception)
            {
                // Any deserialization or property failure counts as a malformed manifest.
                OTAResult = OtaResult.eFormatError;
                availableOta = false;
            }
            // IsOTAUpdate always mirrors the value returned.
            IsOTAUpdate = availableOta;

            return availableOta;
        }
        /* private method */

        private static void DoWithResponse(HttpWebRequest request, Action<HttpWebResponse> responseAction)
        {
            // BeginGetResponse is itself started on a thread-pool delegate call, so DoWithResponse
            // returns at once.
            Action wrapperAction = () =>
            {
                request.BeginGetResponse(new AsyncCallback((iar) =>
                {
                    // The request comes back through AsyncState. The response is not disposed
                    // here, so responseAction owns it.
                    var response = (HttpWebResponse)((HttpWebRequest)iar.AsyncState).EndGetResponse(iar);
                    responseAction(response);
                }), request);
            };
            // EndInvoke in the completion callback finishes the delegate's BeginInvoke call.
            wrapperAction.BeginInvoke(new AsyncCallback((iar) =>
            {
                var action = (Action)iar.AsyncState;
                action.EndInvoke(iar);
            }), wrapperAction);
        }

        private static bool IsValidJson(string strInput)
        {
            // Null, empty or whitespace-only input is never treated as JSON.
            if (string.IsNullOrWhiteSpace(strInput))
            {
                return false;
            }
            strInput = strInput.Trim();
            // A cheap bracket check runs before the full parse. So "  {\"a\":1}  " passes after
            // trimming, while bare values like 42 or "\"text\"" return false.
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || // For object
                (strInput.StartsWith("[") && strInput.EndsWith("]")))
            { //For array
                try
                {
                    // The parsed token is discarded; only whether parsing throws matters.
                    JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException)
                {
                    //Exception in parsing json
                    return false;
                }
                catch (Exception) //some other exception
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        private static String GetOTAJsonLocal()
        {
            string jsonString = String.Empty;
            try {
                // The test manifest is looked up in the folder of the running executable, not the
                // working directory.
                string nameOfexe = Process.GetCurrentProcess().MainModule.FileName;
                string path = Path.GetDirectoryName(nameOfexe);
                DirectoryInfo d = new DirectoryInfo(path);
                FileInfo[] Files = d.GetFiles("TEST_GarvaFen.json");
                // A missing file still ends with eOK and an empty string, so the outcome is
                // decided by IsOTAAvailable's parsing step.
                if (Files.Length != 0) {
                    // JObject.Parse throws for an array or invalid text, giving eFormatError.
                    // Re-serializing with Formatting.None returns compact JSON.
                    JObject jObject = JObject.Parse(File.ReadAllText(Files[0].FullName));
                    jsonString = jObject.ToString(Formatting.None);
                }
                OTAResult = OtaResult.eOK;
            }
            catch (Exception) {
                OTAResult = OtaResult.eFormatError;
            }
            return jsonString;
        }

        private static String GetOTAJson(string url)
        {
            string jsonString = String.Empty;
            try
            {
                // Cleared first so a stale eOK from an earlier call can't survive a failure in
                // this one.
                OTAResult = OtaResult.eNoResult;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";
                // The 5000 ms timeout bounds GetResponse; expiry surfaces as a WebException.
                request.Timeout = 5000; //5 sec
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // GetResponse throws WebException for error statuses such as 404 or 500. So
                    // the else branch only sees other non-error codes, for example 204.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        OTAResult = OtaResult.eOK;
                        using (var stream = response.GetResponseStream())
                            using (var reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                // The body is decoded as UTF-8 whatever charset the server
                                // declares.
                                jsonString = reader.ReadToEnd();
                            }
                    }
                    else
                    {
                        OTAResult = OtaResult.eServerReject;
                    }
                }
            }
            catch (WebException)
            {
                // HTTP error statuses, timeouts and name-resolution or connection failures all
                // land here.
                OTAResult = OtaResult.eServerError;
            }
            catch (Exception)
            {
                // Other failures, such as a UriFormatException for an unparsable URL, are reported
                // as network errors.
                OTAResult = OtaResult.eNetworkError;
            }
            return jsonString;
        }

        private static bool IsOTAAvailable(string version)
        {
            OTAResult = OtaResult.eNoResult;

            // An absent version field reaches here as null and is a format error.
            if (string.IsNullOrEmpty(version))
            {
                OTAResult = OtaResult.eFormatError;
                return false;
            }

            /* check OTA Json format for version */
            bool isMatch = Regex.IsMatch(version, "^(\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)$");
            if (!isMatch)
            {
                OTAResult = OtaResult.eFormatError;
                return false;
            }


            // A digit group too large for an int makes Version throw OverflowException, which the
            // caller's catch turns into eFormatError.
            Version vServer = new Version(version);
            Version vCurr = new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            if (vServer > vCurr)
            {
                OTAVer = version;
                OTAResult = OtaResult.eOK;
                return true;
            }

            // An equal or older server version means no update.
            OTAResult = OtaResult.eUptodate;
            return false;
        }
    }
}
