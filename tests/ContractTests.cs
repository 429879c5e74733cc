/*
 * Checks two contract behaviours. OnHasLogEvents must raise the static HasLogEvents event, and a
 * handler that throws must not stop the count or let the exception escape. A fault detail and an
 * active user must also come back unchanged through the DataContract and XML serializers.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using VelreLix.CQReXchange.GenericInterface.Contracts;
using Xunit;

namespace CQRiTPlugin.Tests
{
    public class ContractTests
    {
        [Fact]
        public void The_callback_raises_HasLogEvents_and_keeps_a_failing_handler_in()
        {
            var raised = 0;
            CQReXchangeCallback.HasLogEventsHandler counting = () => raised++;
            CQReXchangeCallback.HasLogEventsHandler failing = () => throw new InvalidOperationException();
            // HasLogEvents is static and so shared by every test; the finally block removes both
            // handlers again.
            CQReXchangeCallback.HasLogEvents += counting;
            try
            {
                new CQReXchangeCallback().OnHasLogEvents();
                Assert.Equal(1, raised);

                // The failing handler is added after the counting one. The count reaching 2 and no
                // exception reaching the test are what this step asserts.
                CQReXchangeCallback.HasLogEvents += failing;
                new CQReXchangeCallback().OnHasLogEvents();
                Assert.Equal(2, raised);
            }
            finally
            {
                CQReXchangeCallback.HasLogEvents -= counting;
                CQReXchangeCallback.HasLogEvents -= failing;
            }
        }

        [Fact]
        public void A_fault_detail_and_an_active_user_keep_their_values_through_serializers()
        {
            var faults = new DataContractSerializer(typeof(CQReXchangeAPIFault));
            var stream = new MemoryStream();
            // Only ErrorMessage is set here, so the assertion expects ErrorCode to come back as
            // GeneralError.
            faults.WriteObject(stream, new CQReXchangeAPIFault { ErrorMessage = "no such user" });
            stream.Position = 0;
            var fault = (CQReXchangeAPIFault)faults.ReadObject(stream);
            Assert.Equal((CQReXchangeAPIFault.CQReXchangeAPIErrorCodes.GeneralError, "no such user"), (fault.ErrorCode, fault.ErrorMessage));

            // XmlSerializer leaves out a value equal to its declared default.
            var users = new XmlSerializer(typeof(User));
            var text = new StringWriter();
            // Active is true, the value that the existing note says XmlSerializer could leave out,
            // so the test checks that it still reads back as true.
            users.Serialize(text, new User { Active = true });
            Assert.True(((User)users.Deserialize(new StringReader(text.ToString()))).Active);
        }
    }
}
