/*
 * Exercises chgDir against throwaway home folders. Each test builds a home with Data/SessionFiles
 * through newHome, drops session text in with write, runs doIt, then reloads the files to check
 * which element texts and attributes were rewritten and which messages came back. The cases cover
 * .ssn and .tum sessions, unreadable or locked files, a file whose paths already name the home,
 * and inputs with nothing to change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using setTemplateDir;
using Xunit;

namespace setTemplateDir.Tests
{
    // Each case makes a home folder of its own; the code joins paths with backslashes, so the
    // tests run with MONO_IOMAP=all.
    public class chgDirTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every case gets a fresh folder.
        /// The trailing separator lets the asserts build expected paths as sHome + "Data\\...".
        /// </summary>
        private static string newHome()
        {
            string sHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(sHome, "Data", "SessionFiles"));
            return sHome;
        }

        /// <summary>
        /// Returns the full path so the caller can reload the file after doIt.
        /// </summary>
        private static string write(string sHome, string sName, string sText)
        {
            string sFile = Path.Combine(sHome, "Data", "SessionFiles", sName);
            File.WriteAllText(sFile, sText);
            return sFile;
        }

        /// <summary>
        /// SelectSingleNode gives null when nothing matches, so a missing node fails the test with
        /// an exception.
        /// </summary>
        private static string text(XmlDocument xmlDoc, string sXPath)
        { return xmlDoc.SelectSingleNode(sXPath).InnerText; }

        [Fact]
        public void DataSessionPathsPointIntoHome()
        {
            string sHome = newHome();
            // Expected rewrites keep the tail after the old Data folder and prefix the home. For
            // example, C:\Old\Data\d1.dax becomes home + Data\d1.dax, D:\f.dax becomes home +
            // Data\f.dax and D:\z\o2.opt becomes home + Data\OptionFiles\o2.opt; Other must stay
            // as it was.
            string sFile = write(sHome, "a.ssn",
                "<BMDSDataSession><BMDSDataModel><DataPath>C:\\Old\\Data\\d1.dax</DataPath>" +
                "<Setting>C:\\Old\\Data\\OptionFiles\\o1.opt</Setting><Other>C:\\keep\\x</Other>" +
                "<Deep><datFullCol>D:\\f.dax</datFullCol></Deep></BMDSDataModel>" +
                "<BMDSDataModel><optFullCol>D:\\z\\o2.opt</optFullCol></BMDSDataModel></BMDSDataSession>");

            List<string> aReturn = new chgDir(sHome).doIt();

            Assert.Empty(aReturn);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(sFile);
            Assert.Equal(sHome + "Data\\d1.dax", text(xmlDoc, "//DataPath"));
            Assert.Equal(sHome + "Data\\OptionFiles\\o1.opt", text(xmlDoc, "//Setting"));
            Assert.Equal(sHome + "Data\\f.dax", text(xmlDoc, "//Deep/datFullCol"));
            Assert.Equal(sHome + "Data\\OptionFiles\\o2.opt", text(xmlDoc, "//optFullCol"));
            Assert.Equal("C:\\keep\\x", text(xmlDoc, "//Other"));
            // Checks that the saved file is written indented, with a newline and tab before each
            // model element.
            Assert.Contains("\n\t<BMDSDataModel>", File.ReadAllText(sFile));
        }

        [Fact]
        public void TumorSessionOutFileAndPathsPointIntoHome()
        {
            string sHome = newHome();
            string sFile = write(sHome, "b.tum",
                "<BMDSTumorSession OutFile=\"C:\\Old\\out.out\"><BMDSTumorModel>" +
                "<DataPath>C:\\Old\\t.dax</DataPath></BMDSTumorModel></BMDSTumorSession>");

            Assert.Empty(new chgDir(sHome).doIt());

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(sFile);
            // The expected OutFile uses the fixed name multi_test.out, not the old file name
            // out.out.
            Assert.Equal(sHome + "Data\\multi_test.out", xmlDoc.DocumentElement.GetAttribute("OutFile"));
            Assert.Equal(sHome + "Data\\t.dax", text(xmlDoc, "//DataPath"));
        }

        [Fact]
        public void UnreadableSessionIsReported()
        {
            string sHome = newHome();
            string sFile = write(sHome, "c.ssn", "<BMDSDataSession><DataPath>");

            List<string> aReturn = new chgDir(sHome).doIt();

            // Assert.Single returns the one message, and NotEmpty then checks that its text has
            // characters; the broken file must stay byte for byte.
            Assert.NotEmpty(Assert.Single(aReturn));
            Assert.Equal("<BMDSDataSession><DataPath>", File.ReadAllText(sFile));

            // A file held open by another program can't be opened for reading.
            string sLockedHome = newHome();
            string sLocked = write(sLockedHome, "d.ssn", "<BMDSDataSession/>");
            // FileShare.None blocks every other open while the stream lives, so doIt has to run
            // inside this block.
            using(new FileStream(sLocked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            { Assert.NotEmpty(Assert.Single(new chgDir(sLockedHome).doIt())); }
        }

        [Fact]
        public void FileAlreadyInPlaceIsLeftAndStopsLaterCalls()
        {
            string sHome = newHome();
            // Setting already names the home, in upper case, so this file is expected to be left
            // exactly as written.
            string sOld = "<BMDSDataSession><BMDSDataModel><DataPath>C:\\Old\\d1.dax</DataPath>" +
                          "<Setting>" + sHome.ToUpper() + "Data\\OptionFiles\\o1.opt</Setting>" +
                          "</BMDSDataModel></BMDSDataSession>";
            string sFile = write(sHome, "a.ssn", sOld);
            chgDir cd = new chgDir(sHome);

            Assert.Empty(cd.doIt());
            Assert.Equal(sOld, File.ReadAllText(sFile));

            string sNew = "<BMDSDataSession><BMDSDataModel><DataPath>C:\\Old\\d2.dax</DataPath>" +
                          "</BMDSDataModel></BMDSDataSession>";
            // Reusing the same instance: b.ssn still holds an old path, yet the second doIt must
            // leave it untouched.
            string sNewFile = write(sHome, "b.ssn", sNew);
            Assert.Empty(cd.doIt());
            Assert.Equal(sNew, File.ReadAllText(sNewFile));
        }

        [Fact]
        public void NothingToChangeGivesNoMessage()
        {
            // An empty home, a home without SessionFiles and a file with an .xml extension all
            // give no message and no change.
            Assert.Empty(new chgDir("").doIt());
            string sBare = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(sBare);
            Assert.Empty(new chgDir(sBare).doIt());

            string sHome = newHome();
            string sXml = "<BMDSDataSession><BMDSDataModel><DataPath>C:\\Old\\d1.dax</DataPath>" +
                          "</BMDSDataModel></BMDSDataSession>";
            string sFile = write(sHome, "a.xml", sXml);
            Assert.Empty(new chgDir(sHome).doIt());
            Assert.Equal(sXml, File.ReadAllText(sFile));
        }
    }
}
