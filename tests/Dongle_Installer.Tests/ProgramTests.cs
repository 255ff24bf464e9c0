using Xunit;

namespace A10_Setup.Tests
{
    public class ProgramTests
    {
        //-----------------------------------------------------------------------    
        // Method     : CheckUSBAuthentication_RefusesWithoutDongle  
        /// <summary>
        /// 동글이 없으면 USB 인증은 거부.
        /// </summary>
        [Fact]
        public void CheckUSBAuthentication_RefusesWithoutDongle()
        {
            Assert.False(Program.CheckUSBAuthentication());
        }
    }
}
