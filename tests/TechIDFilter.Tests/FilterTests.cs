using System;
using CredentialProvider.Interop;
using Telreria.WCP.Filter;
using Telreria.WindowsCredentialProvider;
using Xunit;

namespace TechIDFilter.Tests
{
    public class FilterTests
    {
        static readonly Guid DorriRia = new Guid(IDs.Elevate);
        static readonly Guid PasswordProvider = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");
        static readonly Guid SmartCardProvider = new Guid("8fd7e19c-3bf7-489b-a72c-846ab3678c96");

        // Calls Filter as the host does: the first element of each native array, by reference.
        static int[] RunFilter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags, Guid[] providers)
        {
            var allow = new int[providers.Length];
            for (int i = 0; i < allow.Length; i++) allow[i] = -1;
            int hr = new WCPFilter().Filter(cpus, flags, ref providers[0], ref allow[0], (uint)providers.Length);
            Assert.Equal(HResultValues.S_OK, hr);
            return allow;
        }

        [Fact]
        public void AdminCredUIPromptAllowsOnlyDorriRia()
        {
            var console = Console.Out;
            var written = new System.IO.StringWriter();
            Console.SetOut(written);
            int[] allow;
            try
            {
                allow = RunFilter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0x100 | 0x1,
                    new[] { PasswordProvider, DorriRia, SmartCardProvider });
            }
            finally { Console.SetOut(console); }
            Assert.Equal(new[] { 0, 1, 0 }, allow);
            // The filter traces its calls at Trace, below the default Info level.
            Assert.DoesNotContain("Filter - Start", written.ToString());
        }

        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0x100u)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, 0x200u)]
        public void OtherPromptsHideDorriRiaAndAllowTheRest(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint flags)
        {
            var allow = RunFilter(cpus, flags, new[] { DorriRia, PasswordProvider, SmartCardProvider });
            Assert.Equal(new[] { 0, 1, 1 }, allow);
        }
    }
}
