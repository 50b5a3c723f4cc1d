/*
 * These tests check how the MagiCAD helpers behave when MagiCAD is not running: MagiCOM reports
 * that it is not loaded and throws on use. They also check that AHU_Properties stores numbers as
 * culture-invariant text and changes only properties it already holds. The last test confirms that
 * MagiDefines' three lookups agree for every ClassID and return an empty string for unknown input.
 */
using System.Globalization;
using System.Threading;
using Welvidor.ACADUtils;
using Welvidor.CADAHU;
using Xunit;

namespace SyviRia.Tests
{
    public class BaseTests
    {
        [Fact]
        public void MagiCOMWithNoMagiCADRunningReportsNotLoaded()
        {
            MagiCOM magiCOM = new MagiCOM();

            Assert.False(magiCOM.IsLoaded());
            Assert.False(magiCOM.McComInstanceCreated);
            Assert.Equal("MagiCAD is not loaded", magiCOM.GetLastCallString());
            // With call tracking switched off, the last-call string is expected to be empty rather
            // than the not-loaded message.
            magiCOM.TrackCalls = false;
            Assert.Equal("", magiCOM.GetLastCallString());
            Assert.Equal("MagiCAD is not loaded", Assert.Throws<Welvidor.Utils.ApplicationException>(() => magiCOM.GetVersion()).Message);
            Assert.False(MagiComUtils.GetMagiComUtilsInstance().IsMagiCADLoaded(20140400));
        }

        [Fact]
        public void AHUPropertiesKeepInvariantTextAndChangeOnlyListedProperties()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes 12.5 as "12,5", so expecting "12.5" shows that the value is
            // stored as invariant text; the finally block restores the thread's culture for the
            // tests that run after this one.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                AHU_Properties properties = new AHU_Properties { new AHU_Property("Qv_set_ls", "Flow", "", "l/s") };

                properties.SetPropertyValue("Qv_set_ls", 12.5);
                // dp_set_Pa is not in the collection, and the test expects the call to be ignored
                // rather than add it.
                properties.SetPropertyValue("dp_set_Pa", 300.0);

                Assert.Equal("12.5", properties.GetProperty("Qv_set_ls").Value);
                Assert.Equal(12.5, properties.GetPropertyValue<double>("Qv_set_ls"));
                Assert.False(properties.HasProperty("dp_set_Pa"));
                // With a default the lookup of a missing property returns 7.0; the generic
                // overload without a default throws instead.
                Assert.Equal(7.0, properties.GetPropertyValue("dp_set_Pa", 7.0));
                Assert.Throws<Welvidor.Utils.ApplicationException>(() => properties.GetPropertyValue<double>("dp_set_Pa"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MagiDefinesNameAndIdLookupsAgree()
        {
            // For every ClassID, going from ID to class name to type define must give the same
            // define as the direct lookup, and each define starts with EWAPART_.
            foreach (MagiQPD.ClassID id in System.Enum.GetValues(typeof(MagiQPD.ClassID)))
            {
                string typeDefine = MagiDefines.GetTypeDefineByQPDClassID(id);
                Assert.StartsWith("EWAPART_", typeDefine);
                Assert.Equal(typeDefine, MagiDefines.GetTypeDefineByQPDClassName(MagiDefines.GetQPDClassNameByQPDClassID(id)));
            }

            // An ID outside the enum and an unknown class name are each expected to map to an
            // empty string, not to throw.
            Assert.Equal("", MagiDefines.GetTypeDefineByQPDClassID((MagiQPD.ClassID)99));
            Assert.Equal("", MagiDefines.GetQPDClassNameByQPDClassID((MagiQPD.ClassID)99));
            Assert.Equal("", MagiDefines.GetTypeDefineByQPDClassName("dFanType"));
        }
    }
}
