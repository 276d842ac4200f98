using System;
using Service;
using Xunit;

namespace ServiceApp.Tests
{
    public class CoreMessageTests
    {
        [Fact]
        public void GetValueBoolean_IsTrueOnlyForOne()
        {
            Assert.True(new CoreMessage("sys.enable-led-call", "1").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", "true").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", " 1").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", "").getValueBoolean());
        }

        [Fact]
        public void GetValueInt_ThrowsOnAnEmptyValue()
        {
            Assert.Equal(3, new CoreMessage("audio.eq", "3").getValueInt());
            Assert.Throws<FormatException>(() => new CoreMessage("net.dns2", "").getValueInt());
        }
    }
}
