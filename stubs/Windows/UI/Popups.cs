// Stand-in for Windows.UI.Popups: a message dialog is not shown; it answers its default command, as a user pressing Enter would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Popups
{
    public interface IUICommand
    {
        object Id { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label)
        {
            Label = label;
        }

        public string Label { get; set; }
        public object Id { get; set; }
    }

    public sealed class MessageDialog
    {
        public MessageDialog(string content, string title)
        {
            Content = content;
            Title = title;
        }

        /// <summary>
        /// Stand-in hook: the dialogs shown so far, for the host or a test to read.
        /// </summary>
        public static readonly global::System.Collections.Concurrent.ConcurrentQueue<MessageDialog> Shown = new global::System.Collections.Concurrent.ConcurrentQueue<MessageDialog>();

        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        public uint DefaultCommandIndex { get; set; }
        public uint CancelCommandIndex { get; set; } = uint.MaxValue;

        /// <summary>
        /// The command at DefaultCommandIndex, else the first, else a "Close" command.
        /// </summary>
        public IAsyncOperation<IUICommand> ShowAsync()
        {
            Shown.Enqueue(this);
            var answer = DefaultCommandIndex < Commands.Count ? Commands[(int)DefaultCommandIndex]
                : Commands.FirstOrDefault() ?? new UICommand("Close");
            return Task.FromResult(answer).AsAsyncOperation();
        }
    }
}
