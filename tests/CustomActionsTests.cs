/*
 * Drives DFDSRevitFamiliesCA's custom actions through a Windows Installer session whose
 * CustomActionData holds "KEY=value" pairs joined by semicolons, then checks the files they leave
 * under a temporary root. A static constructor starts an HttpListener on a loopback port and a
 * background thread that answers fixed download requests, and every test in the class shares them.
 * xUnit creates a fresh instance per test, so each test gets its own random root, which Dispose
 * removes. Download tests rely on that server, while removal tests build their folder trees
 * directly.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace DFDSRevitFamiliesCA.Tests
{
    public class CustomActionsTests : IDisposable
    {
        // Named empty, so that GlobalRoot=empty, taken from its parent folder, would reach it.
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "empty");
        static readonly HttpListener server = new HttpListener();
        /// <summary>
        /// The port is drawn once per run from 20000 to 59999, since Random.Next excludes its upper
        /// bound.
        /// </summary>
        static readonly string url = "http://127.0.0.1:" + new Random().Next(20000, 60000) + "/";

        /// <summary>
        /// Runs once, before the class is first used, so all tests share one listener and one
        /// serving thread.
        /// </summary>
        static CustomActionsTests()
        {
            server.Prefixes.Add(url);
            server.Start();
            // Being a background thread, the endless serving loop does not keep the test process
            // alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Deletes the random parent of "empty", so the whole per-test tree goes, but only when
            // a test actually created root.
            if (Directory.Exists(root)) Directory.Delete(Path.GetDirectoryName(root), true);
        }

        // Answers Family.zip with a zip of Door/door.rfa, Escape.zip with a zip of ../escaped.rfa,
        // NotAZip.zip with plain text, anything else with 404.
        static void Serve()
        {
            while (server.IsListening)
            {
                // Blocks until a request arrives, so requests are answered one at a time.
                HttpListenerContext context = server.GetContext();
                byte[] body = new byte[0];
                string path = context.Request.Url.AbsolutePath;
                if (path == "/Family.zip" || path == "/Escape.zip")
                {
                    using (var zip = new MemoryStream())
                    {
                        // The archive is disposed before ToArray, so the zip is complete in the
                        // stream; the inner writer closes its entry first.
                        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                        using (var writer = new StreamWriter(archive.CreateEntry(path == "/Family.zip" ? "Door/door.rfa" : "../escaped.rfa").Open()))
                            writer.Write("door");
                        body = zip.ToArray();
                    }
                }
                else if (path == "/NotAZip.zip")
                    body = new byte[] { 1, 2, 3 };
                else
                    context.Response.StatusCode = 404;
                // A 404 keeps the empty body, so it is sent with a length of 0.
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // Runs a custom action as the engine runs a deferred one: a session whose CustomActionData is data.
        static ActionResult Run(Func<Session, ActionResult> action, string data)
        {
            // The session is disposed as soon as the action returns, so the action must finish all
            // its work with it inside the call.
            using (Session session = Installer.OpenPackage("Tests", false))
            {
                session["CustomActionData"] = data;
                return action(session);
            }
        }

        /// <summary>
        /// Article("Door", "door.rfa") gives
        /// root\CalletoCADforRevit\Program\_Neutral\Article\Door\door.rfa.
        /// </summary>
        string Article(params string[] parts) => Path.Combine(root, "CalletoCADforRevit", "Program", "_Neutral", "Article", Path.Combine(parts));

        [Fact]
        public void CustomAction1_ReturnsSuccess()
        {
            Assert.Equal(ActionResult.Success, Run(CustomActions.CustomAction1, ""));
        }

        [Fact]
        public void RemoveRevitFamily_EmptiesTheFamilyFolderOnly()
        {
            Directory.CreateDirectory(Article("Door", "Sub"));
            Directory.CreateDirectory(Article("Window"));
            File.WriteAllText(Article("Door", "door.rfa"), "door");
            File.WriteAllText(Article("Door", "Sub", "handle.rfa"), "handle");
            File.WriteAllText(Article("Window", "window.rfa"), "window");

            Assert.Equal(ActionResult.Success, Run(CustomActions.RemoveRevitFamily, "GlobalRoot=" + root + ";revitFamily=Door"));
            Assert.Empty(Directory.GetFileSystemEntries(Article("Door")));
            Assert.Equal("window", File.ReadAllText(Article("Window", "window.rfa")));
        }

        [Fact]
        public void RemoveRevitFamily_WithEmptyValueOrMissingFolder_DeletesNothing()
        {
            Directory.CreateDirectory(Article("Door"));
            File.WriteAllText(Article("Door", "door.rfa"), "door");
            // With this as the current directory, the relative GlobalRoot=empty resolves to root,
            // yet the test still expects NotExecuted and an untouched door file.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(root));

            Assert.Equal(ActionResult.NotExecuted, Run(CustomActions.RemoveRevitFamily, "GlobalRoot=empty;revitFamily=Door"));
            Assert.Equal(ActionResult.NotExecuted, Run(CustomActions.RemoveRevitFamily, "GlobalRoot=" + root + ";revitFamily="));
            Assert.Equal(ActionResult.NotExecuted, Run(CustomActions.RemoveRevitFamily, "GlobalRoot=" + root + ";revitFamily=Window"));
            Assert.True(File.Exists(Article("Door", "door.rfa")));
        }

        [Fact]
        public void DownloadRevitFamilies_ExtractsTheZipAndDeletesIt()
        {
            // DFDSDIR is root, and the zip's Door/door.rfa must land under Article, with the
            // downloaded Family.zip removed afterwards.
            Assert.Equal(ActionResult.Success, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=" + url + "Family.zip;RevitVersion=2024;DFDSDIR=" + root));
            Assert.Equal("door", File.ReadAllText(Article("Door", "door.rfa")));
            Assert.False(File.Exists(Article("Family.zip")));
        }

        [Fact]
        public void DownloadRevitFamilies_Fails()
        {
            // The cases, in order, are an empty link, an empty DFDSDIR, a 404, a body that is not
            // a zip, and an entry that climbs out with "..".
            Assert.Equal(ActionResult.Failure, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=;RevitVersion=2024;DFDSDIR=" + root));
            Assert.Equal(ActionResult.Failure, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=" + url + "Family.zip;RevitVersion=2024;DFDSDIR="));
            Assert.Equal(ActionResult.Failure, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=" + url + "Missing.zip;RevitVersion=2024;DFDSDIR=" + root));
            Assert.False(File.Exists(Article("Missing.zip")));
            Assert.Equal(ActionResult.Failure, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=" + url + "NotAZip.zip;RevitVersion=2024;DFDSDIR=" + root));
            Assert.Equal(ActionResult.Failure, Run(CustomActions.DownloadRevitFamilies, "FamilyLink=" + url + "Escape.zip;RevitVersion=2024;DFDSDIR=" + root));
            // This is where ../escaped.rfa would land if extraction followed the entry name out of
            // the Article folder.
            Assert.False(File.Exists(Article("..", "escaped.rfa")));
        }
    }
}
