/*
 * Queues MRAID commands from the JavaScript side and runs them one at a time against SDKInterface.
 * processMRAIDCommand appends a command under a one-slot semaphore and starts a drain pass without
 * awaiting it. Each pass runs the head command, may notify JSInterface, removes the head and
 * starts another pass, so commands finish in arrival order.
 */
namespace DraleRel.adplay
{
	using System;
	using System.Collections.Concurrent;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Collections.Generic;

	using DraleRel;
	using DraleRel.utils;

	using Windows.Foundation;

	internal sealed class BidirectionAPIMediator : IDisposable
	{
		private IDiagnosticLog Log;
		public ISDKCommandInterface SDKInterface { get; set; }
		public IJSCommandInterface JSInterface { get; set; }
		private SemaphoreSlim mutex = new SemaphoreSlim(1);
		/// <summary>
		/// Pending commands in arrival order; index 0 is the one being run, and it stays in the
		/// list until its pass finishes.
		/// </summary>
		private List<KeyValuePair<string, Dictionary<string, string>>> commandList = new List<KeyValuePair< string, Dictionary<string, string>>>();

		public BidirectionAPIMediator(string ns)
		{
			Log = InstanceManager.Environment[ns].GetLogger<BidirectionAPIMediator>();
		}

		public async Task processMRAIDCommand(string command, Dictionary<string, string> commandParams)
		{
			Log.Info(string.Format("processMRAIDCommand received: {0} Params:{1}", command, MiscUtils.DictionaryToJson(commandParams).Stringify()));
			await this.registerCommand(new KeyValuePair<string, Dictionary<string, string>>(command, commandParams));
			// Not awaited: the caller returns once the command is queued, while the drain pass
			// waits its turn on the semaphore.
			this.handleMRAIDCommand();
		}

		private async Task registerCommand(KeyValuePair<string, Dictionary<string, string>> commandKV)
		{
			await mutex.WaitAsync();
			commandList.Add(commandKV);
			mutex.Release();
		}

		private async Task handleMRAIDCommand()
		{
			await mutex.WaitAsync();

			if (commandList.Count > 0)
			{

				KeyValuePair<string, Dictionary<string, string>> commandKV = commandList[0];
				// Stays true when the factory returns null, so an unrecognised command name is
				// still reported as complete.
				bool isNeedNotifyComplete = true;
				try
				{
					MRAIDCommand command = MRAIDCommandFactory.createMRAIDCommand(commandKV.Key, commandKV.Value, SDKInterface);
					if (command != null)
					{
						isNeedNotifyComplete = command.IsNeedNotifyComplete();
						await command.runCommand();
					}

				}
				catch(AggregateException e)
				{
					// Starts null; appending a string to null yields just that string, so the
					// first message is not prefixed.
					string errorString = null;

					foreach (var exception in e.InnerExceptions)
					{
						errorString += exception.Message;
						errorString += "\n";
					}

					Log.Error(string.Format("processMRAIDCommand Error: {0} Params:{1}", commandKV.Key, errorString));
				}
				catch (Exception e)
				{
					Log.Error(string.Format("processMRAIDCommand Error: {0} Params:{1}", commandKV.Key, e.Message));
				}
				finally
				{
					try
					{
						if(JSInterface != null)
						{
							Log.Info(string.Format("processMRAIDCommand Complete: {0} ", commandKV.Key));
							if(isNeedNotifyComplete)
								await JSInterface.notifyCommandComplete(commandKV.Key);
						}
					}
					catch (Exception e)
					{
						// A failed notification still frees the queue below.
						Log.Error(string.Format("processMRAIDCommand Complete Error: {0} Params:{1}", commandKV.Key, e.Message));
					}
					// Removal happens even after failures, so one bad command cannot stall the
					// queue; the next pass blocks on the semaphore until this one releases it
					// below.
					commandList.RemoveAt(0);
					this.handleMRAIDCommand();
				}

			}

			mutex.Release();
		}
		public void Dispose()
		{
			SDKInterface = null;
			JSInterface = null;
		}
	}
}
