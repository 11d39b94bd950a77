/*
 * Windows Installer custom actions that manage Revit family content under an install root: one
 * empties a named family folder, another downloads a family package from a link into the Article
 * folder and unpacks it when it is a .zip. Both read their inputs from CustomActionData, as
 * deferred actions do, and treat a blank root or the literal "empty" as absent. The download path
 * reports status text and a byte-based progress bar to the installer through ActionStart and
 * Progress messages. Two kernel32 INI readers are declared alongside.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;
using System.Text;

namespace DFDSRevitFamiliesCA
{
    /// <summary>
    /// Holds no instance state; every action gets what it needs from the Session passed in and
    /// reports back only through log, messages and the returned ActionResult.
    /// </summary>
    public class CustomActions
    {
        const String FILE_TipGlobal = "TipGlobal9.ini";

        // --- Custom Actions ---
        [CustomAction]
        public static ActionResult CustomAction1(Session session)
        {
            // Only logs and returns Success; nothing on disk is touched.
            session.Log("Begin CustomAction1");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveRevitFamily(Session session)
        {
            session.Log("Begin - RemoveRevitFamily");
            // The family folder is CalletoCADforRevit\Program\_Neutral\Article\<revitFamily> under
            // the GlobalRoot value.
            string installFolder = session.CustomActionData["GlobalRoot"];
            string revitFamily = session.CustomActionData["revitFamily"];
            session.Log("Revit Family: " + revitFamily);
            // Blank values, the "empty" root or a family folder that does not exist all end in
            // NotExecuted rather than Failure, after logging both values.
            if (installFolder != "empty" && !string.IsNullOrWhiteSpace(installFolder) && !string.IsNullOrWhiteSpace(revitFamily) && Directory.Exists(Path.Combine(installFolder, "CalletoCADforRevit", "Program", "_Neutral", "Article", revitFamily)))
            {
                
                DirectoryInfo diRevitFamily = new DirectoryInfo(Path.Combine(installFolder, "CalletoCADforRevit", "Program", "_Neutral", "Article", revitFamily));
                // Files and subfolders are removed but the family folder itself stays; a delete
                // that throws is not caught in this method.
                foreach (FileInfo file in diRevitFamily.EnumerateFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in diRevitFamily.EnumerateDirectories())
                {
                    // true makes each subfolder delete recursive, taking its whole tree.
                    subDirectory.Delete(true);
                }
                session.Log("Removing Revit Family " + revitFamily + " was successful!");
            }
            else
            {
                session.Log(string.Format("InstallFolder or RevitFamily is empty or does not exists (InstallFolder={0}, RevitFamily={1})", installFolder, revitFamily));
                return ActionResult.NotExecuted;
            }
            session.Log("End - RemoveRevitFamily");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DownloadRevitFamilies(Session session)
        {
            string revitFamilyLink = session.CustomActionData["FamilyLink"];
            // The Revit year only feeds log lines and the user messages passed to DownloadFile.
            string revitYear = session.CustomActionData["RevitVersion"];
            string installFolder = session.CustomActionData["DFDSDIR"];
            session.Log("DownloadRevit" + revitYear +" - " + revitFamilyLink);
            // A blank link fails with a log entry only, while a missing root also shows an error
            // dialog.
            if (!string.IsNullOrEmpty (revitFamilyLink))
            {
                ActionResult result = ActionResult.Success;
                session.Log("Begin - DownloadRevit" + revitYear);
                if (installFolder != "empty" && !string.IsNullOrWhiteSpace(installFolder))
                {
                    session.Log("Installfolder: " + installFolder);
                    string tmpDestinationPath = Path.Combine(installFolder, "CalletoCADforRevit", "Program", "_Neutral", "Article");
                    if (!Directory.Exists(tmpDestinationPath))
                    {
                        // Created here so File.Create in DownloadFile has a folder to write into.
                        Directory.CreateDirectory(tmpDestinationPath);
                    }
                    // The saved file takes the last segment of the link, so a link ending in
                    // /Fam2023.zip is saved as Article\Fam2023.zip and later unpacked into
                    // Article.
                    tmpDestinationPath = Path.Combine(tmpDestinationPath, Path.GetFileName(revitFamilyLink));
                    // result starts as Success; DownloadFile hands it back unchanged, or Failure
                    // if the download or unzip fails.
                    result = DownloadFile(session, revitFamilyLink, tmpDestinationPath, "Download Revit Family " + revitYear + " is running ...", "For some reason the Revit Family " + revitYear + " download could not be completed successfully!", "", result);
                    session.Log("End - DownloadRevit" + revitYear);
                    return result;
                }
                else
                {
                    session.Message(InstallMessage.Error, new Record { FormatString = "Could not find DFDS 9 directory!" });
                    session.Log("DownloadRevit" + revitYear + " - InstallFolder is null or empty");
                    return ActionResult.Failure;
                }
            }            
            else
            {
                session.Log("DownloadRevit" + revitYear + " - FamilyLink is null or empty");
                return ActionResult.Failure;
            }            
        }
        // --- Helpers ---
        private static ActionResult DownloadFile(Session session, string downloadUrl, string destinationPath, string userMessage, string errorMsg, string familyYear, ActionResult result)
        {
            // Streams the link to destinationPath while driving the installer progress bar, then
            // unpacks a .zip beside itself and deletes the archive.
            session.Log("Begin - DownloadFile");

            try
            {
                session.Log(destinationPath);
                if (System.IO.File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                using (FileStream fs = System.IO.File.Create(destinationPath, 16384))
                {
                    WebRequest webRequest = WebRequest.Create(downloadUrl);
                    // 2 * 60 * 60 * 1000 = 7,200,000 ms, a two-hour limit on GetResponse.
                    webRequest.Timeout = 2 * 60 * 60 * 1000; 
                    using (WebResponse webResponse = webRequest.GetResponse())
                    {
                        long contentLength = webResponse.ContentLength;
                        // One progress tick per KiB: a 5,242,880-byte file gives 5120 ticks. When
                        // the server sends no length, ContentLength is -1 and integer division
                        // gives 0 ticks.
                        int ticks = (int)(contentLength / 1024);

                        StatusMessage(session, userMessage);

                        ResetProgress(session, ticks);

                        using (Stream stream = webResponse.GetResponseStream())
                        {
                            byte[] contentBuffer = new byte[16384];
                            int readBytes = 0;
                            int totalBytes = 0;
                            long remaining = contentLength;

                            do
                            {
                                // Read can return fewer than 16384 bytes, so only readBytes are
                                // written; a 0 return marks the end of the stream and ends the
                                // loop.
                                readBytes = stream.Read(contentBuffer, 0, 16384);

                                fs.Write(contentBuffer, 0, readBytes);
                                totalBytes += readBytes;
                                remaining -= readBytes;

                                // 16 ticks match a full 16 KiB buffer at one tick per KiB, so 320
                                // full reads fill the 5120 ticks of a 5 MiB file; a short read
                                // still adds 16.
                                IncrementProgress(session, 16);
                            }
                            while (readBytes > 0);
                        }
                    }
                }
                //unzipfile
                if (System.IO.File.Exists(destinationPath))
                {
                    // The extension test is case-sensitive, so only a lowercase .zip is unpacked;
                    // any other file stays as downloaded.
                    if (Path.GetExtension(destinationPath).Equals(".zip"))
                    {
                        StatusMessage(session, "Extract Files ...");
                        try
                        {
                            session.Log("Unzip file " + destinationPath + " to directory " + Path.GetDirectoryName(destinationPath));
                            using (ZipArchive archive = System.IO.Compression.ZipFile.Open(destinationPath, ZipArchiveMode.Read))
                            {
                                // Unpacks into the archive's own folder, overwriting files already
                                // there.
                                ExtractToDirectory(archive, Path.GetDirectoryName(destinationPath), true);
                                StatusMessage(session, "Files extracted");
                            }
                            // The archive is deleted only after extraction succeeds; on an unzip
                            // error it stays and the result becomes Failure without the errorMsg
                            // dialog.
                            System.IO.File.Delete(destinationPath);
                        }
                        catch (Exception ex)
                        {
                            session.Log("Error - Extracting zip file:" + ex.ToString());
                            session.Message(InstallMessage.Error, new Record { FormatString = "Unzip of Revit Family package failed!" });
                            result = ActionResult.Failure;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                session.Log("Error - DownloadFile:" + ex.ToString());
                // Any failure in download or file handling removes the partial file and shows
                // errorMsg.
                if (System.IO.File.Exists(destinationPath))
                {
                    System.IO.File.Delete(destinationPath);
                }
                session.Message(InstallMessage.Error, new Record { FormatString = errorMsg });
                result = ActionResult.Failure;
            }
            // Clears the status text on every path before returning.
            StatusMessage(session, string.Empty);
            session.Log("End - DownloadFile");
            session.Log(result.ToString());
            return result;
        }
        internal static void StatusMessage(Session session, string status)
        {
            // ActionStart fields are the action name, the description shown to the user and the
            // template for later action data.
            Record record = new Record(3)
            {
                [1] = "callAddProgressInfo",
                [2] = status,
                [3] = "Incrementing tick [1] of [2]"
            };
            session.Message(InstallMessage.ActionStart, record);
            // Processes pending Windows messages on this thread between long steps.
            System.Windows.Forms.Application.DoEvents();
        }

        private static void ResetProgress(Session session, long totalticks)
        {
            // Progress type 0 resets the bar to totalticks; field 3 = 0 makes it move forward.
            Record record = new Record(3)
            {
                [1] = 0,
                [2] = totalticks,
                [3] = 0
            };
            session.Message(InstallMessage.Progress, record);
        }

        private static void IncrementProgress(Session session, int ticks)
        {
            // Adds ticks to the bar set up by ResetProgress.
            Record record = new Record(3);
            record[1] = 2;   //2表示往前增加
            record[2] = ticks;
            record[3] = 0;

            session.Message(InstallMessage.Progress, record);
        }

        #region C# one ini file

        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, uint nSize, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);

        /// <summary>
        /// A missing key or file yields the "" default; values longer than the 255-character buffer
        /// come back cut short.
        /// </summary>
        static string IniReadValue(string strFileName, string strSection, string strKey)
        {
            StringBuilder sb = new StringBuilder(255);
            GetPrivateProfileString(strSection, strKey, "", sb, 255, strFileName);
            return sb.ToString();
        }

        private static string[] GetProfileSectionNames(string inifile)
        {
            // 32767 bytes caps how much of the section list can be returned.
            uint MAX_BUFFER = 32767;

            IntPtr pReturnedString = Marshal.AllocCoTaskMem((int)MAX_BUFFER);
            uint bytesReturned = GetPrivateProfileSectionNames(pReturnedString, MAX_BUFFER, inifile);
            // Zero bytes, for no sections or no readable file, is reported as null rather than an
            // empty array.
            if (bytesReturned == 0)
            {
                Marshal.FreeCoTaskMem(pReturnedString);
                return null;
            }
            // The buffer holds names each ended by a null, and the count covers them but not the
            // final list terminator: sections A and B give "A\0B\0", trimmed to "A\0B" and split
            // into {"A","B"}.
            string local = Marshal.PtrToStringAnsi(pReturnedString, (int)bytesReturned).ToString();
            Marshal.FreeCoTaskMem(pReturnedString);
            //use of Substring below removes terminating null for split
            return local.Substring(0, local.Length - 1).Split('\0');
        }

        #endregion C# one ini file


        private static void ExtractToDirectory(ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            // With overwrite false, extraction is left to the framework, which throws if a target
            // file already exists.
            if (!overwrite)
            {
                archive.ExtractToDirectory(destinationDirectoryName);
                return;
            }
            // The trailing separator makes the prefix test exact, so a sibling folder such as
            // Article2 does not pass as inside Article.
            string destinationFullPath = Path.GetFullPath(destinationDirectoryName + Path.DirectorySeparatorChar);
            foreach (ZipArchiveEntry file in archive.Entries)
            {
                string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryName, file.FullName));
                // An entry resolving outside the destination, such as ../x.txt, throws
                // IOException, which the unzip catch in DownloadFile turns into Failure.
                if (!completeFileName.StartsWith(destinationFullPath, StringComparison.Ordinal))
                    throw new IOException("Zip entry " + file.FullName + " is outside of " + destinationFullPath);
                string directory = Path.GetDirectoryName(completeFileName);

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Entries with an empty Name are folder entries; their directory was created above
                // and nothing is extracted.
                if (file.Name != "")
                    file.ExtractToFile(completeFileName, true);
            }
        }
    }
}
