using System;
using System.Threading;
using Telreria.Shared;
using Xunit;

namespace TechIDAgent.Tests
{
    /// <summary>The pipe pair the agent serves and its clients use, on channels of their own.</summary>
    public class TwoPipeTests
    {
        [Fact]
        public void ALateReplyIsNotTakenForTheNextAnswer()
        {
            string channel = "Test." + Guid.NewGuid().ToString("N");
            using (new TwoPipeServer(channel, s => { if (s == "slow") Thread.Sleep(2000); return "re:" + s; }))
            using (var client = new TwoPipeClient(channel))
            {
                Assert.Throws<TimeoutException>(() => client.SendAndReceive("slow", 500));
                // Here the next request may find the server still busy and fail, but never gets
                // the late reply as its answer.
                string next = null;
                try { next = client.SendAndReceive("fast", 15000); } catch (System.IO.IOException) { }
                Assert.NotEqual("re:slow", next);
            }
        }
    }
}
