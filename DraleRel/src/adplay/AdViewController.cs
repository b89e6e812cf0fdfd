namespace DraleRel.adplay
{
	using System;
	using System.Threading.Tasks;

	using DraleRel;
	using DraleRel.utils;

	using Windows.UI.Xaml;
	using Windows.UI.Xaml.Media.Imaging;
	using Windows.ApplicationModel.Activation;
	using Windows.UI;

	/// <summary>
	/// Event payload carrying the new active flag; true is sent after show(), false after hide().
	/// </summary>
	internal class ActiveState : EventArgs
	{
		private bool isActive;
		public ActiveState(bool newState)
		{
			isActive = newState;
		}
		public bool IsActive(){return isActive;}
	}

	internal abstract class AdViewController : IDisposable
	{
		private AdContext adContext;
		public delegate Task<bool> ActiveStateChangedDelegate(object sender, ActiveState e);
		public ActiveStateChangedDelegate ActiveStateChanged;

		/// <summary>
		/// The context is dropped on Dispose, so getSdkInterface() and getAdContext() must not be
		/// used after that.
		/// </summary>
		public AdViewController(AdContext adContext)
		{
			this.adContext = adContext;
		}
		public virtual void Dispose()
		{
			this.adContext = null;

		}
		protected abstract void show();
		protected abstract void hide();
		/// <summary>
		/// Shows the view first, then awaits each listener in turn so they run one after another,
		/// not in parallel; a listener's bool result is ignored and the return value comes from
		/// activateView().
		/// </summary>
		public async Task<bool> Activate()
		{
			show();

			if(ActiveStateChanged != null)
				foreach(ActiveStateChangedDelegate  d in ActiveStateChanged.GetInvocationList())
					await d(this, new ActiveState(true));
			return activateView();
		}
		/// <summary>
		/// Mirror of Activate(): hides first, then awaits each listener in order with false.
		/// </summary>
		public async Task<bool> Deactivate()
		{
			hide();
			if (ActiveStateChanged != null)
				foreach (ActiveStateChangedDelegate d in ActiveStateChanged.GetInvocationList())
					await d(this, new ActiveState(false));
			return deactivateView();
		}
		public abstract string Tag();
		public abstract Task<bool>  RequestClose();
		public abstract Task<bool> Load(AdBundle ad, TimeSpan timeout);

		
		protected virtual bool		deactivateView() { return true; }
		protected virtual bool		activateView() { return true; }
		public virtual bool			Pause() { return true; }
		public virtual bool			ContinuePlay() { return true; }

		public abstract bool		IsNeedReload();
		public abstract UIElement	GetView();
		public abstract Task<bool>	GetCompletionTask();

		protected ISDKCommandInterface getSdkInterface()
		{
			return adContext.APIMediator.SDKInterface;
		}
		protected AdContext getAdContext()
		{
			return adContext;
		}
	}
}
