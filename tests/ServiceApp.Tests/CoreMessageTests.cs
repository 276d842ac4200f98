/*
 * Tests the value conversions of CoreMessage: its boolean, integer and double readers, and the
 * formatter that turns a double into text.
 */
using System;
using System.Globalization;
using System.Threading;
using Service;
using Xunit;

namespace ServiceApp.Tests
{
    public class CoreMessageTests
    {
        [Fact]
        public void GetValueBoolean_IsTrueOnlyForOne()
        {
            // Only the exact text "1" counts as true. "true", a leading space and the empty string
            // all read as false.
            Assert.True(new CoreMessage("sys.enable-led-call", "1").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", "true").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", " 1").getValueBoolean());
            Assert.False(new CoreMessage("sys.enable-led-call", "").getValueBoolean());
        }

        [Fact]
        public void GetValueInt_ThrowsOnAnEmptyValue()
        {
            Assert.Equal(3, new CoreMessage("audio.eq", "3").getValueInt());
            // An empty value is not read as 0: getValueInt throws FormatException.
            Assert.Throws<FormatException>(() => new CoreMessage("net.dns2", "").getValueInt());
        }

        [Fact]
        public void Doubles_TakeADotWhateverTheThreadsCulture()
        {
            CoreMessage m = new CoreMessage("audio.analog-audio-in-gain", "5.5");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 5.5 as "5,5". These asserts therefore show that formatting and parsing
            // both use a dot whatever the thread's culture is; the finally block restores the
            // culture for later tests on this thread.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("5.5", CoreMessage.getStringFromDouble(5.5));
                Assert.Equal(5.5, m.getValueDouble());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
