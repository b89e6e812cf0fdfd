/*
 * Each class here turns one ad-script command, held as a string dictionary of parameters, into one
 * call on an ISDKCommandInterface handler, overriding execute from MRAIDCommand, which supplies
 * m_commandParams and m_commandHandler. Apart from the delay in the successful-view command, each
 * execute does nothing when the handler is null. Otherwise it checks the keys it needs before the
 * handler call and throws ArgumentException when one is missing. Keys are looked up in lower case,
 * such as "sdkclosebutton", though some messages spell them in mixed case.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DraleRel.adplay
{
	class MRAIDOpenCommand : MRAIDCommand
	{
	    public MRAIDOpenCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            // The key check runs synchronously, so a missing url surfaces as an exception from
	            // execute itself, unlike failures of the open call below.
	            if (!m_commandParams.ContainsKey("url"))
	            {
	                throw new ArgumentException("url param does not exist", "open");
	            }

	            // The task is started but not awaited, so execute completes before the 100 ms
	            // delay and the open call run, and any exception from openAsync does not reach the
	            // caller of execute.
	            Task.Run(async () =>
	            {
	                await Task.Delay(100);
	                // The url arrives percent-encoded and is decoded first, so "a%20b" is passed
	                // on as "a b".
	                await m_commandHandler.openAsync(Uri.UnescapeDataString(m_commandParams["url"]));
	            });
	        }
	    }
	}

	class MRAIDCloseCommand : MRAIDCommand
	{
	    public MRAIDCloseCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
		{
            if (m_commandHandler != null)
			{
				await m_commandHandler.closeAsync(false);
			}
		}

        /// <summary>
        /// Only the close command overrides this, answering false; the other commands here keep the
        /// base class answer.
        /// </summary>
        public override bool IsNeedNotifyComplete()
        {
            return false;
        }
	}

	class MRAIDActionWithValueCommand : MRAIDCommand
	{
	    public MRAIDActionWithValueCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            // Both event and value must be present; a missing event is reported first, even
	            // when value is missing as well.
	            if (!m_commandParams.ContainsKey("event"))
	            {
	                throw new ArgumentException("event param does not exist", "error");
	            }

	            if (!m_commandParams.ContainsKey("value"))
	            {
	                throw new ArgumentException("value param does not exist", "error");
	            }

	            // Both strings go to the handler as received, with no unescaping or parsing.
	            await m_commandHandler.actionWithValue(m_commandParams["event"], m_commandParams["value"]);
	        }
	    }
	}

	class MRAIDUserInteractionCommand : MRAIDCommand
	{
	    public MRAIDUserInteractionCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            if (!m_commandParams.ContainsKey("event"))
	            {
	                throw new ArgumentException("event param does not exist", "error");
	            }

	            await m_commandHandler.userInteraction(m_commandParams["event"]);
	        }
	    }
	}
	  
	class MRAIDSuccessfulViewCommand : MRAIDCommand
	{
	    public MRAIDSuccessfulViewCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            // The handler call is not awaited, and the delay below runs even when the handler
	            // is null.
	            m_commandHandler.mraidSuccessfulView();
	        }

            // Throttle it so that it will run on separate iteration of the message loop.
            await Task.Delay(1).ConfigureAwait(false);
	    }
	}

	class MRAIDGdprConsentAction : MRAIDCommand
	{
	    public MRAIDGdprConsentAction(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            // The key is named "event" here as in the user interaction command, and its value
	            // is passed on unchanged as the consent setting.
	            if (!m_commandParams.ContainsKey("event"))
	            {
	                throw new ArgumentException("GDPR event param does not exist", "error");
	            }

	            await m_commandHandler.setGdprConsent(m_commandParams["event"]);
	        }
	    }
	}
	class MRAIDErrorCommand : MRAIDCommand
	{
	    public MRAIDErrorCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler)
	        : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
			if (m_commandHandler != null)
			{
				// The count is checked before the key, so any dictionary that is empty or holds
				// "code" plus another key fails with this message instead of reaching errorAsync.
				if (m_commandParams.Count != 1)
				{
					throw new ArgumentException("can only take one param for this API");
				}

				if (!m_commandParams.ContainsKey("code"))
				{
					throw new ArgumentException("code param does not exist", "error");
				}
				else 
				{
					await m_commandHandler.errorAsync(m_commandParams["code"]);
				}
			}
	    }
	}

    class MRAIDUseCustomPrivacyCommand : MRAIDCommand
    {
        public MRAIDUseCustomPrivacyCommand(Dictionary<string,string> cmdParams, ISDKCommandInterface cmdHandler) : base(cmdParams, cmdHandler)
        {
        }

        override protected async Task execute()
        {
            if (m_commandHandler != null)
            {
                if (m_commandParams.Count != 1)
                {
                    throw new ArgumentException("can only take one param for this API");
                }
                // With exactly one entry, this rejects it unless its key is exactly
                // "usecustomprivacy"; the lookup uses the dictionary's own comparer.
                if (!m_commandParams.ContainsKey("usecustomprivacy"))
                {
                    throw new ArgumentException("useCustomPrivacy param does not exist", "useCustomPrivacy");
                }
                else
                {
                    // The value is passed as a raw string; any interpretation is left to the
                    // handler.
                    await m_commandHandler.useCustomPrivacyAsync(m_commandParams["usecustomprivacy"]);
                }
            }
        }
    }

	class MRAIDUseCustomCloseCommand : MRAIDCommand
	{
	    public MRAIDUseCustomCloseCommand(Dictionary<string, string> cmdParams, ISDKCommandInterface cmdHandler) : base(cmdParams, cmdHandler)
	    {
	    }

	    override protected async Task execute()
	    {
	        if (m_commandHandler != null)
	        {
	            // Same single-parameter rule as the error and custom privacy commands: exactly one
	            // entry, keyed "sdkclosebutton".
	            if (m_commandParams.Count != 1)
	            {
	                throw new ArgumentException("can only take one param for this API");
	            }
	            if (!m_commandParams.ContainsKey("sdkclosebutton"))
	            {
	                throw new ArgumentException("sdkCloseButton param does not exist", "sdkCloseButton");
	            }
	            else
	            {
	                // Only FormatException is caught; any other exception from the handler
	                // propagates unchanged.
	                try
	                {
	                    await m_commandHandler.useCustomCloseAsync(m_commandParams["sdkclosebutton"]);
	                }
	                catch (FormatException ex)
	                {
	                    // The message is the caught exception's full ToString text, and the
	                    // parameter name given is "useCustomClose", not the key that was read.
	                    throw new ArgumentException("" + ex, "useCustomClose");
	                }
	            }
	        }
	    }
	}
}
