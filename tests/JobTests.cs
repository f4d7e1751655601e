using CommonClasses;
using Newtonsoft.Json.Linq;
using System;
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
            Host.Reset();
            AddIn addIn = Host.Connect("bracket.par");
            int before = Host.Uploads("toolbox").Length;

            Host.Answer(DialogResult.No);
            Assert.NotNull(addIn.Upload());

            Assert.StartsWith("Done. Time Taken = ", addIn.application.StatusBar);
            JObject model = Host.ReadModel(Host.Uploads("toolbox").Last());
            Assert.Equal(before + 1, Host.Uploads("toolbox").Length);
            JToken version = model["rootVersions"].Single().First;
            Assert.Equal("bracket", (string)version["versionName"]);
            Assert.StartsWith("DRACO", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)version["versionDracoData"])));
            Assert.Equal(0.8, (double)version["versionColours"].Single().First["r"]);
            Assert.Equal("Steel", (string)version["versionProperties"]["Material"]);
            Assert.Null(version["versionProperties"]["JalvotiaVersionId"]);
        }
    }
}
