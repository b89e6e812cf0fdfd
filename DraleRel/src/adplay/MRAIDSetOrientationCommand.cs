/*
 * Turns MRAID setOrientationProperties parameters into an OrientationProperties value and hands it
 * to the SDK handler; with a null handler it does nothing.
 */
namespace DraleRel.adplay
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;

	using Windows.UI.Xaml;
	using Windows.UI.Xaml.Controls;
	using Windows.Graphics.Display;

	using DraleRel;
	using Windows.UI.ViewManagement;

	internal class MRAIDSetOrientationCommand : MRAIDCommand
	{
		public MRAIDSetOrientationCommand(
			Dictionary<string, string> cmdParams,
			ISDKCommandInterface cmdHandler)
			: base(cmdParams,
			cmdHandler)
		{
		}

		protected override async Task execute()
		{
			if (this.m_commandHandler != null)
			{
				// Both keys are required; the ArgumentException thrown here is swallowed when the
				// command runs through runCommand.
				if (!this.m_commandParams.ContainsKey(k_allowOrientationChange))
				{
					throw new ArgumentException("alloworientationchange param does not exist","setOrientationProperties");
				}
				if (!this.m_commandParams.ContainsKey(k_forceOrientation))
				{
					throw new ArgumentException("forceOrientation param does not exist", "setOrientationProperties");
				}
				var orientationProperties = new OrientationProperties();

                // Only the exact string "false" disables rotation; "False", "0" or an empty value
                // all count as allowed.
                var allowOrientationChange = this.m_commandParams[k_allowOrientationChange] != "false";
				switch (this.m_commandParams[k_forceOrientation])
				{
					case "portrait":
						{
							orientationProperties.forceOrientation = OrientationSetting.Portrait;
							break;
						}
					case "landscape":
						{
							orientationProperties.forceOrientation = OrientationSetting.Landscape;
							break;
						}
					// "none" and any unrecognised value take the same path: with rotation allowed
					// the view auto-rotates, otherwise it is locked to its current orientation.
					case "none":
						{
							if (allowOrientationChange == true)
							{
								orientationProperties.forceOrientation = OrientationSetting.AutoRotate;
								break;
							}
							else
							{
								// Example: forceorientation "none" with alloworientationchange
								// "false" and the view currently portrait gives Portrait; a
								// landscape view gives Landscape.
								orientationProperties.forceOrientation = ApplicationView.GetForCurrentView().Orientation == ApplicationViewOrientation.Portrait ?
									OrientationSetting.Portrait : OrientationSetting.Landscape;
							}
							break;
						}
					default:
						{
							if (allowOrientationChange == true)
							{
								orientationProperties.forceOrientation = OrientationSetting.AutoRotate;
							}
							else
							{
								orientationProperties.forceOrientation = ApplicationView.GetForCurrentView().Orientation == ApplicationViewOrientation.Portrait ?
									OrientationSetting.Portrait : OrientationSetting.Landscape;
							}
							break;
						}
				}

				// Awaited inside the thread-pool task that runCommand starts.
				await this.m_commandHandler.setOrientationPropertiesAsync(orientationProperties);
			}

		}
	}
}
