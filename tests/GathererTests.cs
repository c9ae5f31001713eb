/*
 * Checks PrepareRiskTransaction against values this test reads from the same machine sources:
 * drive size, installed fonts and time zone offset. It also checks BIOS registry values that the
 * test writes itself under HKLM and removes afterwards.
 */
using System;
using System.Drawing.Text;
using System.IO;
using EvbeZo.Core;
using Microsoft.Win32;
using Xunit;

namespace EvbeZo.Tests
{
    public class GathererTests
    {
        [Fact]
        public void PrepareRiskTransactionFillsTheBodyFromThisMachine()
        {
            var core = CoreTests.NewCore();
            core.Options = BaseConfig.THM_OPTION_ALL;
            core.PrepareRiskTransaction();
            var body = CoreTests.DecodeBody(core.GetRiskBodyParameterMap());

            Assert.Equal(new DriveInfo("/").TotalSize.ToString(), body["ats"]);
            Assert.Equal(new InstalledFontCollection().Families.Length.ToString(), body["ftsn"]);
            Assert.Equal(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes.ToString(), body["c"]);
        }

        [Fact]
        public void BiosValuesComeFromTheRegistryAndMissingOnesAreUnknown()
        {
            const string bios = @"HARDWARE\DESCRIPTION\System\BIOS";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(bios))
                {
                    key.SetValue("SystemManufacturer", "Maker");
                    key.SetValue("SystemProductName", "Board 7");
                }
                var core = CoreTests.NewCore();
                core.PrepareRiskTransaction();
                var body = CoreTests.DecodeBody(core.GetRiskBodyParameterMap());
                // With only the manufacturer and product name set, ab lists the product first and
                // then the manufacturer, joined by ", ". With no version set, am reads "unknown".
                Assert.Equal("Board 7, Maker", body["ab"]);
                Assert.Equal("unknown", body["am"]);

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(bios))
                {
                    key.SetValue("SystemVersion", "v2");
                }
                // The same core is prepared again after SystemVersion is written, so am now reads
                // "v2".
                core.PrepareRiskTransaction();
                Assert.Equal("v2", CoreTests.DecodeBody(core.GetRiskBodyParameterMap())["am"]);
            }
            finally
            {
                // This runs whether or not an assertion failed. The false argument means a missing
                // key raises no error.
                Registry.LocalMachine.DeleteSubKeyTree(bios, false);
            }
        }
    }
}
