using System;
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
            CQReXchangeCallback.HasLogEvents += counting;
            try
            {
                new CQReXchangeCallback().OnHasLogEvents();
                Assert.Equal(1, raised);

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
    }
}
