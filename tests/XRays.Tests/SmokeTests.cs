using Xunit;

namespace XRays.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Loads()
        {
            using (Session session = new Session())
            {
                Assert.Contains("XRays 0.1.0 loaded.", session.Output);
                session.Run("set Show/hide hotkeys/Terrain=F6", "press F6");
                Assert.True(Session.Hidden("Terrain"));
            }
        }
    }
}
