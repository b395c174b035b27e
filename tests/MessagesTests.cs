/*
 * Exercises the shared UI message lookup, got through Instance(), for culture fallback and for how
 * often a culture-change listener fires. Both tests save the current culture and set it back in
 * finally, because the one instance and its culture outlive each test.
 */
using SoltaVo.LanguageData;
using Xunit;

namespace Tests
{
    public class MessagesTests
    {
        [Fact]
        public void LookupFallsBackToEnglishThenToTheMarker()
        {
            UILangMsg messages = UILangMsg.Instance();
            string before = messages.UIMsgCultureInfo;
            try
            {
                messages.UIMsgCultureInfo = "en-US";
                string english = messages.GetMsg(SupportedMsgAdmin.MNU_SAVE_ALL);
                Assert.Equal("&Save All", english);
                messages.UIMsgCultureInfo = "de-DE";
                // The German lookup of this key must equal the English text, so a key with no
                // German entry falls back to English.
                Assert.Equal(english, messages.GetMsg(SupportedMsgAdmin.MNU_SAVE_ALL));
                // The enum member and its name passed as a string must resolve to the same text.
                Assert.Equal(messages.GetMsg(SupportedMsg.MSG_VALIDATION_FAIL), messages.GetMsg("MSG_VALIDATION_FAIL"));
                // A key found in no culture yields the marker string rather than an exception.
                Assert.Equal("!!MESSAGE_ERROR!!", messages.GetMsg("NO_SUCH_KEY"));
            }
            finally
            {
                messages.UIMsgCultureInfo = before;
            }
        }

        [Fact]
        public void ListenerThatAppliesTheCultureAgainIsCalledOnce()
        {
            UILangMsg messages = UILangMsg.Instance();
            string before = messages.UIMsgCultureInfo;
            int calls = 0;
            // A refresh handler that sets the current culture again (stopped at 3 calls).
            UILangMsg.CultureChangeHandler refresh = delegate
            {
                if (++calls < 3)
                {
                    messages.UIMsgCultureInfo = messages.UIMsgCultureInfo;
                }
            };
            messages.CultureChange += refresh;
            try
            {
                messages.UIMsgCultureInfo = before == "de-DE" ? "en-US" : "de-DE";
                // The change above fires the listener, which sets the same culture again. One call
                // means re-setting the current value raises no second event; the counter's stop at
                // three only guards against a loop.
                Assert.Equal(1, calls);
            }
            finally
            {
                messages.CultureChange -= refresh;
                messages.UIMsgCultureInfo = before;
            }
        }
    }
}
