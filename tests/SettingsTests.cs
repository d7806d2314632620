/*
 * Tests the settings data access layer, composed through MEF together with the settings data
 * object. Values are saved and loaded in both binary and XML form. The tests check that saving
 * clears the change flag and that loading yields exactly one settings object. Binary loading must
 * reject data of a different type as well as truncated data.
 */
using System.Collections;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Pelmemex.IMC.Data;
using Xunit;

namespace Pelmemex.IMC.Tests
{
    public class SettingsTests
    {
        private static SettingsDAL ComposeDAL()
        {
            var container = new CompositionContainer(new TypeCatalog(typeof(SettingsDAL), typeof(SettingsDataObject)));
            return container.GetExportedValue<SettingsDAL>();
        }

        [Fact]
        public void PixelSizeRoundTripsThroughBinaryAndXml()
        {
            // GetTempFileName creates empty files, which the finally block deletes even when an
            // assertion fails.
            var binary = Path.GetTempFileName();
            var xml = Path.GetTempFileName();
            try
            {
                var dal = ComposeDAL();
                dal.GetSettings().First().PixelSize = 0.5;
                Assert.True(dal.HasChanges());
                dal.SaveBinary(binary);
                Assert.False(dal.HasChanges());
                // This change is made after the binary save, so the binary file keeps 0.5 while
                // the XML file gets 2.5, which shows that each file holds the state as it was at
                // its own save.
                dal.GetSettings().First().PixelSize = 2.5;
                dal.SaveXml(xml);
                Assert.False(dal.HasChanges());

                var fromBinary = ComposeDAL();
                fromBinary.LoadBinary(binary);
                Assert.Equal(0.5, fromBinary.GetSettings().Single().PixelSize);

                var fromXml = ComposeDAL();
                fromXml.LoadXml(xml);
                Assert.Equal(2.5, fromXml.GetSettings().Single().PixelSize);
            }
            finally
            {
                File.Delete(binary);
                File.Delete(xml);
            }
        }

        [Fact]
        public void LoadBinaryRefusesForeignAndTruncatedData()
        {
            var file = Path.GetTempFileName();
            try
            {
                using (var fs = File.Create(file))
                {
                    // A Hashtable is valid BinaryFormatter output but of the wrong type, so
                    // LoadBinary must throw rather than accept it.
                    new BinaryFormatter().Serialize(fs, new Hashtable());
                }
                Assert.Throws<SerializationException>(() => ComposeDAL().LoadBinary(file));

                var bytes = new SettingsDataObject().ConvertToByteArray();
                // The cut uses integer division, so a 201-byte array keeps its first 100 bytes.
                File.WriteAllBytes(file, bytes.Take(bytes.Length / 2).ToArray());
                Assert.Throws<SerializationException>(() => ComposeDAL().LoadBinary(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveBinaryWithNoFilenameKeepsChanges()
        {
            var dal = ComposeDAL();
            dal.GetSettings().First().PixelSize = 0.5;
            // With no filename given, the test expects the change flag to stay set.
            dal.SaveBinary();
            Assert.True(dal.HasChanges());
        }
    }
}
