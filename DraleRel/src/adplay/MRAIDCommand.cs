/*
 * Base class for commands built from an MRAID command name: it holds the parameter dictionary and
 * the SDK handler, and subclasses supply execute().
 */
namespace DraleRel.adplay
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	using Windows.Storage;
	using Windows.ApplicationModel.Activation;

	internal abstract class MRAIDCommand
	{
		//not constructor, but for command feature
		protected const string k_event = "event";
		protected const string k_url = "url";
		protected const string k_code = "code";

		protected const string k_useCustomPrivacy = "usecustomprivacy"; //true / false

		protected const string k_sdkCloseButton = "sdkclosebutton"; //show / hide

		//Orientation
		protected const string k_allowOrientationChange = "alloworientationchange"; //true/false
		protected const string k_forceOrientation = "forceorientation"; //portrait,landscape,none
		protected const string k_value = "value";

		protected const string k_error = "error";

		protected Dictionary<string, string> m_commandParams;
		protected ISDKCommandInterface m_commandHandler;

		public MRAIDCommand(
			Dictionary<string, string> cmdParams,
			ISDKCommandInterface cmdHandler)
		{
			m_commandHandler = cmdHandler;
			m_commandParams = cmdParams;
		}

	#region Wiring up methods
		protected abstract Task execute();

		/// <summary>
		/// Runs execute() on the thread pool and discards any exception it throws, so a subclass's
		/// ArgumentException or handler failure never reaches the caller.
		/// </summary>
		public async Task runCommand()
		{
			await Task.Run(async () =>
			{
				try
				{
					await execute();
				}
				catch (Exception)
				{
				}
			});
		}
		/// <summary>
		/// The mediator reads this before running the command; returning false skips the completion
		/// notice to JavaScript.
		/// </summary>
		public virtual bool IsNeedNotifyComplete()
		{
			return true;
		}
	#endregion
	}

}
