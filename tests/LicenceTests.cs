using System;
using SymeZa.Neurotransmitter;
using Xunit;

namespace SymeZa.Tests {

    public class LicenceTests {

        [Fact]
        public void NoRegistrationIsAcceptedAndAKeyChangeIsAnnounced() {
            var manager = DefaultsManager.SharedManager;
            // As the sender configures it (its placeholder analyzer key; a ban list of five zeros).
            manager.Analyzers = new BaseRegistrationAnalyzer[] {
                new RASN2RegistrationAnalyzer("ICED", "REGISTRATION_ANALYZER_KEY", "3", new uint[5]),
            };
            manager.Key = "";
            manager.Message = "";
            int raised = 0;
            EventHandler count = (s, e) => raised++;
            manager.WellformednessChanged += count;
            try {
                // No key: LicenseWindow's blank message.
                Assert.Equal(SignalWellformedness.NewInvalid, manager.SignalWellFormedness());

                manager.Message = "Jane Example";
                Assert.Equal(0, raised);
                manager.Key = "ABCD-1234-EFGH-5678";
                // A made-up key: LicenseWindow's "another product or otherwise unknown".
                Assert.Equal(SignalWellformedness.Invalid, manager.SignalWellFormedness());
                Assert.Equal(1, raised);

                manager.Key = "";
                Assert.Equal(2, raised);
            }
            finally {
                manager.WellformednessChanged -= count;
            }
        }
    }
}
