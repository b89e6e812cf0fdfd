/*
 * Event data for a user click on an ad view, carrying which control was pressed.
 */
namespace DraleRel.adplay
{
	using System;

	using DraleRel.utils;

	using Windows.UI.Xaml;
	using Windows.UI.Xaml.Controls;
	using Windows.UI.Xaml.Markup;
	using Windows.UI.Xaml.Input;

	using Windows.UI.Xaml.Media.Animation;
	using Windows.UI.Xaml.Shapes;

	using Windows.UI;
	using Windows.UI.Xaml.Media;
	using Windows.UI.Input.Inking;
	using Windows.Graphics.Display;
	using Windows.UI.Core;

	using Windows.Foundation;
	using Windows.ApplicationModel.Activation;
	using Windows.Storage;
	using Windows.Storage.Streams;
	using Windows.Storage.Pickers;
	using System.Runtime.InteropServices.WindowsRuntime;

	using Windows.UI.Xaml.Media.Imaging;
	using Windows.UI.Popups;

    using Windows.Data.Xml.Dom;

	using Windows.System.Threading;
	using Windows.Foundation.Collections;


	internal class ClickEvent : EventArgs
	{
		/// <summary>
		/// Set once in the constructor; the property has no setter.
		/// </summary>
		public Action action { get; }
		public ClickEvent(Action action)
		{
			this.action = action;
		}

		/// <summary>
		/// Kinds of click a listener can receive: close, call to action, download, replay, the two
		/// mute toggles and back.
		/// </summary>
		public enum Action
		{
			Close,
			CTA,
			Download,
			Replay,
			Mute,
			UnMute,
			Back
		}
	}
}
