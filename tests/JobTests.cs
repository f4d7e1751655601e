using CommonClasses;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IxsaRa.Tests
{
    /// <summary>
    /// One test a job, each started the way the host starts it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void UploadPartSendsItsMeshColoursAndProperties()
        {
            JalvotiaOptions options = Host.Reset();
            // Keeping temporary files leaves the .obj mesh on disk, so its normals can be read at
            // the end.
            options.General.deleteTempFiles = false;
            options.General.meshFolder = Path.Combine(Host.Folder, "mesh-part");
            AddIn addIn = Host.Connect("bracket.par");
            // The store is shared by every test in the run, so only the growth by one is checked.
            int before = Host.Uploads("toolbox").Length;

            // No declines opening the browser after the upload; the Yes path is covered in its own
            // test.
            Host.Answer(DialogResult.No);
            Assert.NotNull(addIn.Upload());

            // Only the prefix is checked, because the time taken varies from run to run.
            Assert.StartsWith("Done. Time Taken = ", addIn.application.StatusBar);
            JObject model = Host.ReadModel(Host.Uploads("toolbox").Last());
            Assert.Equal(before + 1, Host.Uploads("toolbox").Length);
            // rootVersions holds one property per version; Single proves a part gives exactly one,
            // and First is that property's value.
            JToken version = model["rootVersions"].Single().First;
            Assert.Equal("bracket", (string)version["versionName"]);
            // Decoded Draco data starts with the "DRACO" magic bytes, which shows that real mesh
            // data was embedded.
            Assert.StartsWith("DRACO", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)version["versionDracoData"])));
            // One colour entry only: every face of the box is built with the same rgba from the
            // model's box line.
            Assert.Equal(0.8, (double)version["versionColours"].Single().First["r"]);
            Assert.Equal("Steel", (string)version["versionProperties"]["Material"]);
            Assert.Null(version["versionProperties"]["JalvotiaVersionId"]);
            // Normals stay unit vectors while positions are scaled.
            string[] normals = File.ReadAllLines(Path.Combine(options.General.meshFolder, (string)version["versionId"] + ".obj")).Where(l => l.StartsWith("vn ")).ToArray();
            Assert.NotEmpty(normals);
            // Each vn line's three components are squared and summed, and the square root must be
            // 1 to six places. ConversionFactor 1000 scales positions, so a scaled normal (0, 0,
            // 1) would read 1000 and fail.
            Assert.All(normals, n => Assert.Equal(1, Math.Sqrt(n.Split(' ').Skip(1).Sum(c => Math.Pow(double.Parse(c, System.Globalization.CultureInfo.InvariantCulture), 2))), 6));
        }

        [Fact]
        public void UploadAssemblySharesVersionsAndWalksARepeatedSubassemblyOnce()
        {
            Host.Reset();
            AddIn addIn = Host.Connect("fixture.asm");

            Host.Answer(DialogResult.No);
            cPartOrAssembly root = addIn.Upload();

            // The progress form is closed and cleared once the walk ends.
            Assert.Null(seFunctions.progressForm);
            // Names are file plus a count per document, so the second placement of clamp.asm
            // becomes ":2".
            Assert.Equal(new[] { "clamp.asm:1", "clamp.asm:2", "pin.par:1" }, root.children.Select(c => c.rootReference.name));
            // clamp.asm is loaded once and walked once, so both placements share one children
            // list.
            Assert.Same(root.children[0].children, root.children[1].children);
            // Translation elements are scaled by 1000 while the rotation stays: a 0.12 m offset
            // gives 120.
            Assert.Equal("1,0,0,0,0,1,0,0,0,0,1,0,120,0,0,1", root.children[1].rootReference.transform);
            JObject model = Host.ReadModel(Host.Uploads("toolbox").Last());
            // Each version appears once, in the order it was first met, even though clamp and pin
            // are placed more than once.
            Assert.Equal(new[] { "fixture", "clamp", "bracket", "pin" }, model["rootVersions"].Values().Select(v => (string)v["versionName"]));
            JToken pin = model["rootVersions"].Values().Last();
            // One reference a placement: the pin in each clamp and the visible one beside them.
            Assert.Equal(3, model.SelectTokens("$..rootReference.childVersionId").Count(id => (string)id == (string)pin["versionId"]));
            // The pin inside the first clamp: an offset of 0.02, 0.01, 0.01 m becomes 20, 10, 10.
            Assert.Equal("1,0,0,0,0,1,0,0,0,0,1,0,20,10,10,1", (string)model["children"][0]["children"][1]["rootReference"]["transform"]);
            Assert.NotEmpty((string)pin["versionDracoData"]);
            Assert.Equal("Brass", (string)pin["versionProperties"]["Material"]);

            // A walk that fails, here on a mesh folder that is a file, still closes the progress.
            JalvotiaOptions options = Host.Reset();
            // The assignment sets the mesh folder to a path that is then written as an empty file,
            // so meshing there fails.
            File.WriteAllText(options.General.meshFolder = Path.Combine(Host.Folder, "mesh-file"), "");
            // OK dismisses the error box that the failure raises.
            Host.Answer(DialogResult.OK);
            addIn.Upload();
            Assert.Null(seFunctions.progressForm);
            // The wait cursor must be restored even when the walk throws.
            Assert.Equal(Cursors.Default, Cursor.Current);
        }

        [Fact]
        public void CancelStopsTheWalkWithNothingSent()
        {
            JalvotiaOptions options = Host.Reset();
            // Temporary files are kept, so an empty mesh folder afterwards shows that the cancel
            // removed the meshes itself.
            options.General.deleteTempFiles = false;
            AddIn addIn = Host.Connect("fixture.asm");
            int before = Host.Uploads("toolbox").Length;
            // The folder must exist before the timer lists it; otherwise GetFiles throws on the
            // first tick.
            Directory.CreateDirectory(options.General.meshFolder);

            // Cancel is clicked once the first part has been meshed.
            Host.OnTick(timer =>
            {
                // Both checks are needed: the form appears only during the walk, and a .drc file
                // shows that one part has been meshed.
                if (seFunctions.progressForm != null && Directory.GetFiles(options.General.meshFolder, "*.drc").Any())
                {
                    timer.Stop();
                    ((Button)seFunctions.progressForm.Controls["btnCancel"]).PerformClick();
                }
            });

            // A cancelled upload returns null and sends no zip.
            Assert.Null(addIn.Upload());
            Assert.Equal("Cancelled upload to jalvotia.", addIn.application.StatusBar);
            Assert.Empty(Directory.GetFiles(options.General.meshFolder, "*.drc"));
            Assert.Equal(before, Host.Uploads("toolbox").Length);
        }

        [Fact]
        public void NewerAddInOnTheServerStopsTheUpload()
        {
            JalvotiaOptions options = Host.Reset();
            AddIn addIn = Host.Connect("pin.par");
            int before = Host.Uploads("toolbox").Length;
            string data = File.ReadAllText(Host.DataFile);
            File.WriteAllText(Host.DataFile, data.Replace("\"SolidEdge\": \"1.0.0.0\"", "\"SolidEdge\": \"99.0.0.0\""));
            try
            {
                // OK acknowledges the box about the newer add-in.
                Host.Answer(DialogResult.OK);
                Assert.Null(addIn.Upload());
            }
            finally
            {
                // The data file is shared with the other tests, so it is restored even when the
                // assertion fails.
                File.WriteAllText(Host.DataFile, data);
            }

            Assert.EndsWith("Upload Latest", File.ReadAllLines(Path.Combine(options.General.meshFolder, "jalvotia.log")).Last());
            Assert.Equal(before, Host.Uploads("toolbox").Length);
        }

        [Fact]
        public void UploadWithNoActiveDocumentSaysSo()
        {
            Host.Reset();
            // No model is opened, so ActiveDocument stays null.
            AddIn addIn = Host.Connect(null);

            Assert.Null(addIn.Upload());
            Assert.Equal("failed. No active document.", addIn.application.StatusBar);
        }

        [Fact]
        public void YesOpensTheEditorOrTheDashboardListingTheUpload()
        {
            // A browser that fetches the page it is asked to open.
            string bin = Path.Combine(Host.Folder, "bin");
            string page = Path.Combine(Host.Folder, "page.html");
            Directory.CreateDirectory(bin);
            // curl writes to a .part file and mv renames it, so the page appears only once it is
            // complete and the loop below never reads it half written.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\ncurl -s \"$1\" > " + page + ".part && mv " + page + ".part " + page + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            // A set project leads to the editor page; a null project leads to the dashboard.
            foreach (string project in new[] { "p1", null })
            {
                JalvotiaOptions options = Host.Reset();
                options.Project = project == null ? null : new CommonClasses.APIClasses.cProject() { id = project };
                // The previous round's page is removed, so the wait sees only this round's fetch.
                File.Delete(page);
                Host.Answer(DialogResult.Yes);
                Host.Connect("pin.par").Upload();

                // Waits up to 100 × 50 ms, that is 5 s, for the browser script to finish.
                for (int i = 0; i < 100 && !File.Exists(page); i++)
                    System.Threading.Thread.Sleep(50);
                Assert.Contains(project == null ? "jalvotia Dashboard" : "jalvotia Editor", File.ReadAllText(page));
                Assert.Contains("<li>pin</li>", File.ReadAllText(page));
            }
        }

        [Fact]
        public void LogoutEndsTheSessionAndTheNextUploadSignsInAgain()
        {
            Host.Reset();
            AddIn addIn = Host.Connect("pin.par");
            Host.Answer(DialogResult.No);
            addIn.Upload();
            string session = seFunctions.server.session;

            addIn.Logout();

            // A server object holding the old token; a null project list shows that the server no
            // longer accepts it.
            Server old = new Server() { address = Host.Url, session = session };
            Assert.Null(old.GetProjects());
            Host.Answer(DialogResult.No);
            addIn.Upload();
            // The second upload signs in again and gets a different token.
            Assert.NotNull(seFunctions.server.session);
            Assert.NotEqual(session, seFunctions.server.session);
        }

        [Fact]
        public void GetCustomPropertyReturnsTheValueOrEmpty()
        {
            // No Reset is needed: the property is read from the document alone.
            AddIn addIn = Host.Connect("bracket.par");

            Assert.Equal("Steel", seFunctions.GetCustomProperty(addIn.application.ActiveDocument, "Material"));
            Assert.Equal("", seFunctions.GetCustomProperty(addIn.application.ActiveDocument, "Finish"));
        }

        [Fact]
        public void GetEdgesGivesCirclesTheirScaledCentreAxisAndRadius()
        {
            Host.Reset();
            // No corners means the constructor adds no edges, so the list holds only the two edges
            // added by hand.
            SolidEdgeGeometry.Face face = new SolidEdgeGeometry.Face(1, new double[0][], new double[3], new double[4]);
            // The start equals the end, as on a full circle.
            face.Edges.Add(new SolidEdgeGeometry.Edge(new double[] { 0.01, 0, 0 }, new double[] { 0.01, 0, 0 }, new SolidEdgeGeometry.Circle(new double[] { 0, 0, 0.002 }, new double[] { 0, 0, 1 }, 0.01)));
            face.Edges.Add(new SolidEdgeGeometry.Edge(new double[] { 0, 0, 0 }, new double[] { 0.001, 0, 0 }, null));
            List<cEdge> edges = new List<cEdge>();

            seFunctions.GetEdges(face, edges);

            // Every value is scaled by 1000, the axis included: centre z 0.002 gives 2, radius
            // 0.01 gives 10, start x 0.01 gives 10, and the unit axis gives 1000.
            Assert.Equal(new double[] { 0, 0, 2, 0, 0, 1000, 10, 10 }, new[] { edges[0].centre.x, edges[0].centre.y, edges[0].centre.z, edges[0].axis.x, edges[0].axis.y, edges[0].axis.z, edges[0].radius, edges[0].start.x });
            // A straight edge has a null Geometry, so no centre is set.
            Assert.Null(edges[1].centre);
            Assert.Equal(1, edges[1].end.x);
        }

        [Fact]
        public void LogAppendsToTheLogInTheMeshFolder()
        {
            // Reset sets the mesh folder that holds jalvotia.log.
            JalvotiaOptions options = Host.Reset();

            seFunctions.Log("first");
            seFunctions.LogError(new InvalidOperationException("second"));

            string[] lines = File.ReadAllLines(Path.Combine(options.General.meshFolder, "jalvotia.log"));
            // Each call appends one line: the message line, then the error line with the
            // exception's type and message.
            Assert.EndsWith("first", lines[lines.Length - 2]);
            Assert.Contains("SolidEdge Error: System.InvalidOperationException: second", lines.Last());
        }
    }
}
