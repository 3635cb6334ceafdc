/*
 * Exchanges files between local per-doctor folders and an HTTPS web API. Every call authenticates
 * with a client certificate from the current user's store, and most also send a bearer token. Main
 * runs an external helper program and probes the upload endpoint. It then fetches a token, and for
 * each doctor line in the config file it uploads MOH, OBEC and MSG files, then downloads MOH,
 * OBEC, MSGGEN and MSG files. Uploaded files are marked read-only so later runs skip them, and
 * saved downloads are made read-only too. Failures are prepended to text logs under a folder named
 * by date, and each HTTP call builds its own client with a fresh certificate lookup.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace FileTransmission
{
    class Program
    {
        #region Initialise with app config variables

        /// <summary>
        /// Root of the local data tree. Paths are built by plain concatenation, such as
        /// dataLocation + "drs//", so the setting must end with a separator.
        /// </summary>
        private static string dataLocation = ConfigurationManager.AppSettings["DataLocation"];
        /// <summary>
        /// First line has the form "flag-office": the part before the first '-' is tested against
        /// "1" and the part after it is the office number. For example, "1-123" sets the site flag
        /// with office "123". Each later line is one doctor or group number.
        /// </summary>
        private static string heroConfig = ConfigurationManager.AppSettings["ConfigFileLocation"];
        private static string server = ConfigurationManager.AppSettings["Server"];
        /// <summary>
        /// Evaluated once at type initialisation with a two-digit year-month-day folder name, so
        /// every log entry of one run lands in that run's start-day folder.
        /// </summary>
        private static string Log = ConfigurationManager.AppSettings["Log"] + DateTime.Now.ToString("yy-MM-dd") + "//";
        private const string apiUploadPath = "/api/FileUploadAPI/";
        private const string apiDownloadPath = "/api/FileDownloadAPI/";
        private static string userName = ConfigurationManager.AppSettings["userName"];
        private static string password = ConfigurationManager.AppSettings["password"];

        #endregion



        /// <summary>
        /// Re-reads the config file on every access. It throws if the file is empty or its first
        /// line has no '-'.
        /// </summary>
        private static string OfficeNumb => File.ReadLines(heroConfig).First().Split('-')[1];

        private static void Main(string[] args)
        {
            // Stays null if any startup step throws, which skips the whole transfer loop and the
            // closing key prompt.
            string token = null;
            try
            {
                // Runs before anything reads the config file; its own failures are logged and
                // swallowed, so the run goes on with whatever file exists.
                GenerateHeroConfig();
                var client = new HttpClient(GetHandler(GetClientCertificate()));
                client.BaseAddress = new Uri(server);
                // Probe request: EnsureSuccessStatusCode throws on a non-2xx status, so no token
                // is requested when the server is unreachable or refusing.
                var response = client.GetAsync(apiUploadPath + "Get").GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                // Blocking on .Result wraps failures in an AggregateException, which is why the
                // catch logs both the message and the inner exception.
                token = GetAPIToken(userName, password, server).Result;
            }
            catch (Exception e)
            {
                CreateDirectory(Log + "//");
                PrependText(Log + "//unknownError.txt", DateTime.Now.ToString("HH:m:s tt") + ": Unable to connect to the Server. Details: \n" + e.Message + "\n" + e.InnerException + "\n\n");
            }
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Skip(1) passes over the flag-office line; every remaining line is treated as a
                // doctor number.
                foreach (var docNumb in File.ReadLines(heroConfig).Skip(1))
                {
                    // One try per doctor: a failure stops the remaining steps for that doctor
                    // only, and the loop moves on to the next doctor. Uploads run before
                    // downloads.
                    try
                    {
                        //MOH TO SERVER
                        Console.WriteLine("Uploading MOH Files for Doctor: " + docNumb + " ...");
                        UploadFilesForDoc(docNumb, "MOH", token);
                        Console.WriteLine("Completed Upload Files for MOH");

                        //OBEC TO SERVER
                        Console.WriteLine("Uploading OBEC Files for Doctor: " + docNumb + " ...");
                        UploadFilesForDoc(docNumb, "OBEC", token);
                        Console.WriteLine("Completed Upload Files for OBEC");

                        //MSG TO SERVER
                        Console.WriteLine("Uploading MSG Files for Doctor: " + docNumb + " ...");
                        UploadFilesForDoc(docNumb, "MSG", token);
                        Console.WriteLine("Completed Upload Files for MSG");

                        //MOH FROM SERVER
                        Console.WriteLine("Downloading MOH Files for Doctor: " + docNumb + " ...");
                        DownloadFiles(docNumb, "MOH", token);
                        Console.WriteLine("Completed Download Files for MOH");

                        //OBEC FROM SERVER
                        Console.WriteLine("Downloading OBEC Files for Doctor: " + docNumb + " ...");
                        DownloadFiles(docNumb, "OBEC", token);
                        Console.WriteLine("Completed Download Files for OBEC");

                        //MSG GENERIC FROM SERVER
                        Console.WriteLine("Downloading MSG Generic Files for Doctor: " + docNumb + " ...");
                        // "MSGGEN" has no case in GetSavePath, so it saves to the shared in//msg//
                        // folder, and SaveFile always takes its temp-and-archive branch for it.
                        DownloadFiles(docNumb, "MSGGEN", token);
                        Console.WriteLine("Completed Download Files for MSG Generic");

                        //MSG SPECIFIC FROM SERVER
                        Console.WriteLine("Downloading MSG Specific  Files for Doctor: " + docNumb + " ...");
                        DownloadFiles(docNumb, "MSG", token);
                        Console.WriteLine("Completed Download Files for MSG Specific");
                    }
                    catch (Exception e)
                    {
                        CreateDirectory(Log + "//");
                        PrependText(Log + "//unknownError.txt", DateTime.Now.ToString("h:mm:ss tt") + ": Transmission failed for doctor: " + docNumb + " Office: " + OfficeNumb + "Log as below: \n" + e.Message + "\n" + e.InnerException + "\n\n");
                    }
                }
                Console.WriteLine();
                Console.WriteLine("Please Press Any Key to close the Transmission");
                // Reached only when a token was obtained; after a startup failure the program
                // exits without waiting.
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Starts the executable named by the ReadDBF setting with fixed arguments and waits for it
        /// to exit. An empty setting skips the start, and Close then releases the unused Process
        /// object.
        /// </summary>
        private static void GenerateHeroConfig()
        {
            try
            {
                var proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = ConfigurationManager.AppSettings["ReadDBF"];
                proc.StartInfo.Arguments = "-v -s -a";
                if (!string.IsNullOrEmpty(proc.StartInfo.FileName))
                {
                    proc.Start();
                    proc.WaitForExit();
                }
                proc.Close();
            }
            catch (Exception)
            {
                CreateDirectory(Log + "//");
                PrependText(Log + "//unknownError.txt", DateTime.Now.ToString("h:mm:ss tt") + "Unable to run program at: " + ConfigurationManager.AppSettings["ReadDBF"] + "\n\n");
            }
        }

        /// <summary>
        /// True only when the text before the first '-' on the config file's first line is exactly
        /// "1".
        /// </summary>
        private static bool IsSiteNumberExist()
        {
            var siteNumb = File.ReadLines(heroConfig).First().Split('-');
            return siteNumb[0] == "1";
        }

        /// <summary>
        /// Creating the folder first means a missing folder yields an empty list instead of an
        /// exception. Only top-level files are listed, and read-only files are skipped because
        /// UploadFilesForDoc marks a file read-only once the server echoes its name back.
        /// </summary>
        private static List<string> LoadFilesForUpload(string docNumb, string requestType)
        {
            var path = GetUploadFolderPath(docNumb, requestType);
            CreateDirectory(path);
            DirectoryInfo di = new DirectoryInfo(path);
            var fileInfos = di.GetFiles("*", SearchOption.TopDirectoryOnly);
            var fileNames = new List<string>();
            foreach (var fileInfo in fileInfos)
            {
                if (fileInfo.IsReadOnly)
                    continue;

                fileNames.Add(fileInfo.FullName);
            }
            return fileNames;
        }

        /// <summary>
        /// Collects the names of failing files as a comma-separated string. WriteToLog writes only
        /// when that string is non-empty, so a clean run leaves no upload log.
        /// </summary>
        private static void UploadFilesForDoc(string docNumb, string requestType, string token)
        {
            string failed = "";
            foreach (var file in LoadFilesForUpload(docNumb, requestType))
            {
                try
                {
                    var response = PostFilesForUpload(token, server, apiUploadPath, file, docNumb, requestType).Result;
                    var responseFileName = GetFileNamesFromResponse(response);
                    // Only the first name in the server's reply is compared. When it doesn't
                    // match, the file stays writable and is sent again on the next run, but it
                    // isn't counted as failed.
                    if (responseFileName[0].Equals(Path.GetFileName(file)))
                    {
                        ChangeFileToReadOnly(file);
                    }
                }
                catch (Exception)
                {
                    // Any exception lands here, including a reply that splits into zero names,
                    // which makes responseFileName[0] throw.
                    failed = failed + Path.GetFileName(file) + ",";
                }

            }
            WriteToLog(failed, "upload", requestType, "failed to upload file(s) " + failed + " for doc/grpNumb: " + docNumb + " at Office number: " + OfficeNumb);
        }

        /// <summary>
        /// Fetches the list of files waiting for this doctor, type and office. On a non-OK status
        /// it logs the server's reply and returns "", which GetFilePathFromResponse turns into zero
        /// entries, so DownloadFiles does nothing.
        /// </summary>
        private static async Task<string> GetDownloadFiles(string docNum, string requestType)
        {
            using (var client = new HttpClient(GetHandler(GetClientCertificate())))
            {
                client.BaseAddress = new Uri(server);
                var response = client.GetAsync(apiDownloadPath + "Get" + "?docNumb=" + docNum + "&requestType=" + requestType + "&officeNumber=" + OfficeNumb).GetAwaiter().GetResult();
                var responseString = await response.Content.ReadAsStringAsync();

                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // docNum is passed as WriteToLog's gate argument; it is non-empty, so this
                    // entry is written.
                    WriteToLog(docNum, "download", requestType, "failed to download file(s) for doc/grpNumb: " + docNum + " at Office number: " + OfficeNumb + Environment.NewLine + responseString + Environment.NewLine);
                    return "";
                }
                return responseString;
            }
        }
        private static void DownloadFiles(string docNumb, string requestType, string token)
        {
            var failed = "";
            // Each entry is a server-side path string that is sent back unchanged to fetch that
            // file's bytes.
            foreach (var file in GetFilePathFromResponse(GetDownloadFiles(docNumb, requestType).Result))
            {
                try
                {
                    var response = PostFileForDownload(token, server, apiDownloadPath, file).Result;
                    SaveFile(response, docNumb, file, requestType);
                }
                catch (Exception ex)
                {
                    // Per-file failures are logged with the exception text and the loop continues
                    // with the next file; docNumb again serves as the non-empty gate.
                    WriteToLog(docNumb, "download", requestType, "failed to download file(s) " + failed + " for doc/grpNumb: " + docNumb + " at Office number: " + OfficeNumb + Environment.NewLine + ex.ToString() + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Has two branches. Without the site flag, and for any type but MSGGEN, a file is written
        /// only if its name is not already in the folder; it is then made read-only and
        /// acknowledged to the server. Otherwise the bytes are staged in temp//, compared against
        /// arc// and the target folder, and copied in only when new. That branch sends no
        /// acknowledgement.
        /// </summary>
        private static void SaveFile(byte[] response, string docNum, string file, string fileType)
        {
            var path = GetSavePath(docNum, fileType);
            var fileName = Path.GetFileName(file);
            CreateDirectory(path);
            if (!IsSiteNumberExist() && !fileType.Equals("msgGen", StringComparison.OrdinalIgnoreCase))
            {
                // An existing file of the same name is left untouched, and no acknowledgement is
                // sent for it.
                if (!File.Exists(path + fileName))
                {
                    File.WriteAllBytes(path + fileName, response);
                    ChangeFileToReadOnly(path + fileName);
                    // Runs after the file is saved. If this request throws, DownloadFiles logs a
                    // download failure even though the file is on disk.
                    SentDownloadedFileAcknowledgement(file);
                }
            }
            else
            {
                var tempPath = path + "temp//";
                CreateDirectory(tempPath);
                CreateDirectory(path + "//arc");

                File.WriteAllBytes(path + "temp//" + fileName, response);
                // FileExists matches on name and byte length only. For example, a 120-byte a.txt
                // already in arc// causes a new 120-byte a.txt to be discarded even if its content
                // differs.
                if (!FileExists(path + "//arc//", tempPath + fileName))
                {
                    if (!FileExists(path, tempPath + fileName))
                    {
                        if (File.Exists(path + fileName))
                        {
                            // This compares the whole attribute set, not just the flag. Files
                            // written by ChangeFileToReadOnly carry exactly ReadOnly, so they are
                            // kept as they are.
                            if (File.GetAttributes(path + fileName) != FileAttributes.ReadOnly)
                            {
                                File.Delete(path + fileName);
                                File.Copy(tempPath + fileName, path + fileName);
                                ChangeFileToReadOnly(path + fileName);
                            }
                        }
                        else
                        {
                            File.Copy(tempPath + fileName, path + fileName);
                            ChangeFileToReadOnly(path + fileName);
                        }
                    }
                }

                File.Delete(path + "temp//" + fileName);
                // A non-recursive delete succeeds only when temp// is empty, after its one staged
                // file has been removed.
                Directory.Delete(tempPath);
            }
        }

        /// <summary>
        /// Reads the whole file and rewrites it with the new text first, so the newest entry sits
        /// at the top; each write costs the full file size.
        /// </summary>
        private static void PrependText(string filePath, string newContent)
        {
            string Content = "";

            if (File.Exists(filePath))
            {
                Content = File.ReadAllText(filePath);
            }
            File.WriteAllText(filePath, newContent + Content);
        }

        /// <summary>
        /// The first argument only decides whether to write. Entries go to Log/action/fileType.txt,
        /// so MOH upload failures land in upload//MOH.txt under the dated folder.
        /// </summary>
        private static void WriteToLog(string failed, string action, string fileType, string message)
        {
            if (!string.IsNullOrWhiteSpace(failed))
            {
                CreateDirectory(Log + action + "//");
                PrependText(Log + "//" + action + "//" + fileType + ".txt", DateTime.Now.ToString("hh:mm:ss tt") + ": " + message + "\n\n");
            }
        }

        /// <summary>
        /// OBEC uses one office-wide folder rather than a per-doctor one. For example, doctor 42
        /// with MOH gives dataLocation + "drs//42//out//moh//". An unknown type returns the data
        /// root itself.
        /// </summary>
        private static string GetUploadFolderPath(string docNumb, string requestType)
        {
            var path = dataLocation;
            switch (requestType.ToUpper())
            {
                case "MOH":
                    path += "drs//" + docNumb + "//out//moh//";
                    break;
                case "OBEC":
                    path += "out//obec//";
                    break;
                case "MSG":
                    path += "drs//" + docNumb + "//out//msg//";
                    break;
            }
            return path;
        }

        /// <summary>
        /// Mirrors GetUploadFolderPath with in// in place of out//. The default case gives any
        /// other type, such as MSGGEN, the shared in//msg// folder.
        /// </summary>
        private static string GetSavePath(string docNum, string fileType)
        {
            var path = ConfigurationManager.AppSettings["DataLocation"];
            switch (fileType.ToUpper())
            {
                case "MOH":
                    path += "drs//" + docNum + "//in//moh//";
                    break;
                case "OBEC":
                    path += "in//obec//";
                    break;
                case "MSG":
                    path += "drs//" + docNum + "//in//msg//";
                    break;
                default:
                    path += "in//msg//";
                    break;
            }
            return path;
        }

        /// <summary>
        /// check whether the same file exists in a folder or archive path
        /// </summary>
        /// <param name="checkDirectory">path of folder to be check</param>
        /// <param name="tempFilePath">temporary file path of the file in the folder</param>
        private static bool FileExists(string checkDirectory, string tempFilePath)
        {
            // GetFiles throws if checkDirectory is missing; SaveFile creates both the archive
            // folder and the target folder before calling this.
            FileInfo tempFile = new FileInfo(tempFilePath);
            DirectoryInfo di = new DirectoryInfo(checkDirectory);
            var fileInfos = di.GetFiles("*", SearchOption.TopDirectoryOnly);
            foreach (var fileInfo in fileInfos)
            {
                if (fileInfo.Name == tempFile.Name && fileInfo.Length == tempFile.Length) return true;
            }
            return false;
        }

        private static void ChangeFileToReadOnly(string filePath)
        {
            // Replaces every attribute with ReadOnly alone, clearing flags such as Archive or
            // Hidden. SaveFile's equality test on attributes depends on this.
            File.SetAttributes(filePath, FileAttributes.ReadOnly);
        }

        private static string[] GetFileNamesFromResponse(string response)
        {
            // Takes a JSON array apart by hand rather than parsing it: ["a.txt","b.txt"] becomes
            // a.txt and b.txt. Backslashes are stripped along with the quotes.
            return response.TrimStart('[').TrimEnd(']').Replace("\"", "").Replace("\\", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] GetFilePathFromResponse(string response)
        {
            // Same as GetFileNamesFromResponse but keeps backslashes, because the entries are
            // paths posted back to the server. JSON escapes are not undone, so a doubled backslash
            // stays doubled.
            return response.TrimStart('[').TrimEnd(']').Replace("\"", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        #region window authentication for server
        /// <summary>
        /// Get the token from server base on userName and password
        /// </summary>
        private static async Task<string> GetAPIToken(string userName, string password, string apiBaseUri)
        {
            // Posts a password-grant form to /Token and returns the access_token field. The status
            // code isn't checked; a reply without that field makes GetValue return null, and
            // ToString then throws, which Main catches.
            using (var client = new HttpClient(GetHandler(GetClientCertificate())))
            {
                client.BaseAddress = new Uri(apiBaseUri);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var loginData = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("username", userName),
                        new KeyValuePair<string, string>("password", password),
                    });
                var response = await client.PostAsync("/Token", loginData);

                var responseString = await response.Content.ReadAsStringAsync();
                var responseJson = JObject.Parse(responseString);

                return responseJson.GetValue("access_token").ToString();
            }
        }
        #endregion

        /// <summary>
        /// Sent Post request to server who into provided files
        /// </summary>
        /// <param name="token">token received from windows authentication</param>
        /// <param name="requestPath">api path with request type</param>
        /// <param name="fileName">the file to sent to server</param>
        /// <param name="docNmb">doctor number</param>
        /// <param name="filetype">bearer type eg MOH, OBEC ,MSG</param>
        /// <returns>string from server</returns>
        private static async Task<string> PostFilesForUpload(string token, string apiBaseUri,
            string requestPath, string fileName, string docNmb, string filetype)        
        {
            // The reply body is returned whatever the status; UploadFilesForDoc decides success by
            // comparing the echoed file name.
            using (var client = new HttpClient(GetHandler(GetClientCertificate())))
            {
                client.BaseAddress = new Uri(apiBaseUri);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                using (var formData = new MultipartFormDataContent())
                {
                    //Load the file and set the file's Content-Type header
                    var fileBytes = new ByteArrayContent(File.ReadAllBytes(fileName));
                    //Set the filename manually to ensure the file extension is kept + set file type + doctor number + access code
                    fileBytes.Headers.ContentDisposition = new ContentDispositionHeaderValue(filetype + "-" + docNmb + "-" + OfficeNumb)
                    {
                        FileName = Path.GetFileName(fileName)
                    };
                    formData.Add(fileBytes);
                    //invoke action
                    var response = await client.PostAsync(requestPath, formData);

                    return await response.Content.ReadAsStringAsync();
                }
            }            
        }

        /// <summary>
        /// Post to api server to download the content of the given file
        /// </summary>
        private static async Task<byte[]> PostFileForDownload(string token, string apiBaseUri, string requestPath, string fileName)
        {
            // The request body is the plain path string from the listing.
            using (var client = new HttpClient(GetHandler(GetClientCertificate())))
            {
                client.BaseAddress = new Uri(apiBaseUri);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

                var fileString = new StringContent(fileName);
                var response = await client.PostAsync(requestPath, fileString);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)//if file downloaded failed then log the message from server
                {
                    CreateDirectory(Log + "//");
                    PrependText(Log + "//unknownError.txt", DateTime.Now.ToString("h:mm:ss tt") + "Unable to Download: " + response.RequestMessage + Environment.NewLine);
                    // Throws HttpRequestException after logging. Under DownloadFiles' .Result it
                    // arrives wrapped in an AggregateException and is logged per file.
                    response.EnsureSuccessStatusCode();
                }
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>
        /// Tells the server a file was saved. The reply status isn't checked, so only transport
        /// errors surface as exceptions.
        /// </summary>
        private static void SentDownloadedFileAcknowledgement(string fileName)
        {
            using (var client = new HttpClient(GetHandler(GetClientCertificate())))
            {
                client.BaseAddress = new Uri(server);
                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, apiDownloadPath + "Send" + "?fileName=" + fileName);
                client.SendAsync(message).GetAwaiter().GetResult();
            }
        }

        #region Certificate Authentication

        /// <summary>
        /// Get the certificate for Server to authenticate
        /// </summary>
        private static WebRequestHandler GetHandler(X509Certificate2 clientCert)
        {
            // Attaches the client certificate so it is offered during the TLS handshake of every
            // request made through this handler.
            var handler = new WebRequestHandler();
            handler.ClientCertificates.Add(clientCert);

            return handler;
        }

        /// <summary>
        /// Searches the current user's personal store by subject name, with validOnly false, so
        /// certificates that fail chain validation are still returned. When nothing matches, the
        /// index throws and is rethrown as a CryptographicException carrying only the message; the
        /// finally block closes the store on both paths.
        /// </summary>
        private static X509Certificate2 GetClientCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                string certName = ConfigurationManager.AppSettings["Cert"];

                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certs = store.Certificates;
                X509Certificate2Collection fcollection = certs.Find(X509FindType.FindBySubjectName, certName, false);
                return fcollection[0];
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
            finally
            {
                store.Close();
            }
        }
        #endregion

        /// <summary>
        /// Check and create the directory of its not exist
        /// </summary>
        private static void CreateDirectory(string path)
        {
            // Directory.CreateDirectory also builds missing parent folders, so one call sets up a
            // nested path such as drs//42//in//moh//.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
