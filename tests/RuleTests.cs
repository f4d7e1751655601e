/*
 * xUnit tests of option-driven upload behaviour, root-version bookkeeping, checksum formatting,
 * project selection and upload permission. The upload tests reset the shared options through
 * Host.Reset, change one option, set a dialog answer, then connect to a test file and upload. They
 * then check the returned tree or the model read back from the last toolbox upload.
 */
using CommonClasses;
using CommonClasses.APIClasses;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxsaRa.Tests
{
    /// <summary>
    /// The rules and branches that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MultiBodyAsAssemblySplitsEveryBodyAndFlagsHiddenOnes()
        {
            JalvotiaOptions options = Host.Reset();
            options.MeshQuality.MultiBodyAsAssembly = true;

            // The answer is set before Connect and Upload so it is already in place when they run.
            Host.Answer(DialogResult.No);
            cPartOrAssembly root = Host.Connect("bracket.par").Upload();

            // Fixes both the count and the order of the split bodies: three children, with only
            // the third one hidden.
            Assert.Equal(new[] { false, false, true }, root.children.Select(c => c.rootReference.hidden));
            JObject model = Host.ReadModel(Host.Uploads("toolbox").Last());
            Assert.True((bool)model["rootVersions"].Values().First()["versionIsAssembly"]);
            // Three root versions carry Draco data, matching the three children checked above.
            Assert.Equal(3, model["rootVersions"].Values().Count(v => (string)v["versionDracoData"] != null));
        }

        [Fact]
        public void IncludeHiddenItemsWalksHiddenOccurrences()
        {
            JalvotiaOptions options = Host.Reset();
            options.MeshQuality.IncludeHiddenItems = true;

            Host.Answer(DialogResult.No);
            cPartOrAssembly root = Host.Connect("fixture.asm").Upload();

            // The hidden occurrence is appended last, and its name carries the ":2" occurrence
            // suffix.
            Assert.Equal("pin.par:2", root.children.Last().rootReference.name);
            Assert.True(root.children.Last().rootReference.hidden);
        }

        [Fact]
        public void RootVersionsAreSharedByCadIdAndScaleToTheLargestDimension()
        {
            cRootPartOrAssembly root = new cRootPartOrAssembly();
            // The six-value box spans 200 by 50 by 10, so 200 is the largest dimension the scale
            // factor is measured against.
            cRootVersion version = root.AddRootVersion("box", new double[] { 0, 0, 0, 200, 50, 10 }, "a", "", false, "");
            root.rootReference = new cReference("", version.versionId, "", "box");

            // A repeated CAD id returns the existing version, even with a new name and a null box.
            Assert.Same(version, root.AddRootVersion("again", null, "a"));
            Assert.NotSame(version, root.AddRootVersion("other", null, "b"));
            // 0 and 300 both give 1 while 100 gives 0.5, which is 100 divided by 200, so the
            // factor never exceeds 1.
            Assert.Equal(1, root.GetScaleFactor(0));
            Assert.Equal(1, root.GetScaleFactor(300));
            Assert.Equal(0.5, root.GetScaleFactor(100));
        }

        [Fact]
        public void ChecksumStringIsRoundedAndCultureIndependent()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so the expected periods prove the string ignores
            // the thread culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Checksum checksum = new Checksum() { CentreOfMass = new double[] { 1.23456, 0, -2.5 }, Volume = 3.14159, SurfaceArea = 10.5 };
                // Each part is rounded to its own digit count: 1.23456 gives 1.23, 3.14159 gives
                // 3.1416, and 10.5 gives 10.
                Assert.Equal("1.23,0,-2.5;3.1416;10", checksum.ToChecksumString(2, 4, 0));
            }
            finally
            {
                // Restoring the culture in finally keeps the other tests on the thread's original
                // culture even if the assertion fails.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ProjectOrToolboxFollowsTheOptionsAndTheSignIn()
        {
            JalvotiaOptions options = Host.Reset();
            List<cProject> projects = new List<cProject>();
            options.Project = new cProject() { id = "p1" };
            Assert.Equal("p1", ((cProject)CommonClasses.Application.GetProjectOrToolbox(options, seFunctions.server, null, projects)).id);
            // The call also fills the passed list, which afterwards holds exactly one project.
            Assert.Equal("Demo project", projects.Single().name);

            options.Project.id = "gone";
            // An unknown project id yields something other than a project rather than null.
            Assert.IsNotType<cProject>(CommonClasses.Application.GetProjectOrToolbox(options, seFunctions.server, null, new List<cProject>()));

            options.General.password = "wrong";
            // A failed sign-in and an unreachable server both give null.
            Assert.Null(CommonClasses.Application.GetProjectOrToolbox(options, new Server() { address = Host.Url }, null, new List<cProject>()));
            Assert.Null(CommonClasses.Application.GetProjectOrToolbox(options, new Server() { address = "http://localhost:1" }, null, new List<cProject>()));
        }

        [Fact]
        public void UploadToAProjectTheUserLacksIsRefused()
        {
            JalvotiaOptions options = Host.Reset();
            Assert.True(seFunctions.server.SignIn("demo", "demo"));
            cRootPartOrAssembly root = new cRootPartOrAssembly() { id = "refused", rootReference = new cReference("", "", "", "refused") };

            // The same root is refused for p2 but accepted for p1 under the signed-in demo user.
            Assert.False(root.ToZip(options.General.meshFolder, seFunctions.server, true, "p2", null, true, false, null, true, 0));
            Assert.True(root.ToZip(options.General.meshFolder, seFunctions.server, true, "p1", null, true, false, null, true, 0));
        }
    }
}
