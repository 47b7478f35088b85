using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Provides asynchronous worker functionality, along with support for advanced nested progress reporting. Allows 
    /// controls to be updated from different code/threads without using Invoke.
    /// </summary>
    public class ProgressWorker : BackgroundWorker
    {
        /// <summary>
        /// The top of the stack is the innermost sequence. Only that sequence advances on
        /// StepCompleted; outer ones move only when the caller steps them after popping.
        /// </summary>
        private Stack<Sequence> _operationStack;
        /// <summary>
        /// Messages are shown joined from oldest to newest, with no separator added between them.
        /// </summary>
        private Stack<string> _messageStack;
        private bool _appendProgressPercentage;
        private ManualResetEvent _locker;

        public ProgressWorker()
        {
            _operationStack = new Stack<Sequence>();
            _messageStack = new Stack<string>();
            _locker = new ManualResetEvent(true);
        }

        /// <summary>
        /// Gets or sets a value indicating whether to append the progress percentage to the end of reported messages 
        /// (via BackgroundWorker.ProgressChanged).
        /// </summary>
        public bool AppendProgressPercentage
        {
            get { return _appendProgressPercentage; }
            set { _appendProgressPercentage = value; }
        }

        /// <summary>
        /// Starts signalled, so WaitOne on it returns at once until someone calls Reset.
        /// </summary>
        public ManualResetEvent Locker
        {
            get { return _locker; }
        }

        /// <summary>
        /// Used to set the progress bar style, which will reported via the DoWork.ProgressChanged event. Trigger this method from the DoWork method.
        /// </summary>
        /// <param name="style"></param>
        public void SetProgressStyle(ProgressBarStyle style)
        {
            // The percentage passed is 0, so the dialog also resets the bar value when the style
            // changes.
            ReportProgress(0, style);
        }

        /// <summary>
        /// Called to initiate a sequence of steps (i.e. start duracell bunny). Trigger this method from the DoWork method.
        /// </summary>
        /// <param name="totalSteps"></param>
        public void StartSequence(long totalSteps)
        {
            _operationStack.Push(new Sequence(totalSteps));
            ReportSequencedProgress();
        }

        /// <summary>
        /// Called to stop a sequence of steps (i.e. end duracell bunny). Trigger this method from the DoWork method.
        /// </summary>
        public void StopSequence()
        {
            if (_operationStack.Count > 0)
            {
                // Popping does not advance the enclosing sequence. A report is sent here only if
                // the overall progress is already 100.
                _operationStack.Pop();

                if (GetProgress() == 100)
                {
                    ReportSequencedProgress();
                }
            }
        }

        /// <summary>
        /// Called when a step is completed. Trigger this method from the DoWork method.
        /// </summary>
        public void StepCompleted()
        {
            StepsCompleted(1);
        }

        /// <summary>
        /// Called when multiple steps are completed. Trigger this method from the DoWork method.
        /// </summary>
        /// <param name="numberOfStepsJustCompleted"></param>
        public void StepsCompleted(int numberOfStepsJustCompleted)
        {
            // With no sequence started, steps are ignored and nothing is reported.
            if (_operationStack.Count > 0)
            {
                Sequence s = _operationStack.Pop();

                s.StepsCompleted(numberOfStepsJustCompleted);

                _operationStack.Push(s);

                ReportSequencedProgress();
            }
        }

        /// <summary>
        /// Pushes a message onto the message stack. Trigger this method from the DoWork method. If multiple messages 
        /// are pushed, they will be displayed concatenated in reverse order to how they were added to the stack.
        /// </summary>
        /// <param name="message"></param>
        public void PushMessage(string message)
        {
            _messageStack.Push(message);

            ReportSequencedProgress();
        }

        /// <summary>
        /// Pops off the current message (and displays the replaced message underneath). Trigger this method from the DoWork method.
        /// </summary>
        public void PopMessage()
        {
            if (_messageStack.Count > 0)
            {
                _messageStack.Pop();

                ReportSequencedProgress();
            }
        }

        /// <summary>
        /// Called whenever message or progress is updated
        /// </summary>
        private void ReportSequencedProgress()
        {
            int p = GetProgress();
            string msg = GetMessage();

            if (_appendProgressPercentage)
            {
                // Invariant culture keeps the suffix as " 40%" whatever the user's locale.
                msg += string.Format(CultureInfo.InvariantCulture, " {0}%", p);
            }

            // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
            // true. The string state makes the dialog replace its label.
            ReportProgress(p, msg);
        }

        /// <summary>
        /// Evaluates the completion level for the top sequence. Completion is based upon the next level down in the operation stack.
        /// </summary>
        /// <returns></returns>
        private int GetProgress()
        {
            float result = 0;
            // ToArray lists the newest push first, so the last element is the outermost sequence.
            Sequence[] sequences = _operationStack.ToArray();

            if (sequences.Length > 0) // Something is on the stack
            {
                result = sequences[sequences.Length - 1].Progress; // Int progress direct from sequence
                float enclosingSteps = 1;

                // Look down the stack and add contribution to progress by lower sequences.
                for (int i = sequences.Length - 2; i >= 0; --i) // Go backwards from 2nd last
                {
                    // Each inner sequence counts as one step of the sequence enclosing it, so its
                    // share is divided by the steps of every sequence around it.
                    // Example: an outer sequence of 4 steps with 1 done gives 25, an inner one at
                    // 50% adds 50 / 4 = 12.5, for 37.5; a third one inside a middle sequence of 2
                    // steps adds its progress / 8. The enclosing sequences need TotalSteps above
                    // zero here.
                    enclosingSteps *= sequences[i + 1].TotalSteps;
                    result += (sequences[i].Progress / enclosingSteps); // If Duracell runs 40% complete and each bunny move makes 1/100 of final progress bar, then final progress bar += 40/100 = 0.4%.
                }
            }

            // Convert.ToInt32 rounds halves to the nearest even number, so 37.5 becomes 38 and
            // 62.5 becomes 62.
            return Convert.ToInt32(result); // Round to a whole percentage
        }

        /// <summary>
        /// Evaluates the message for the current operation, which should be a concatenation of all messages.
        /// </summary>
        /// <returns></returns>
        private string GetMessage()
        {
            string msg = "";

            string[] messages = _messageStack.ToArray();

            // Index 0 is the newest message, so walking down from the end puts the oldest first.
            // Pushing "Saving" then " file 2" shows "Saving file 2".
            for (int i = messages.Length - 1; i >= 0; --i) // Take messages off in reverse order
            {
                msg += messages[i];
            }

            return msg;
        }

        /// <summary>
        /// Represents a progress sequence. Evaluates (on demand) the operation progress (as a percentage) based upon 
        /// number of steps completed and total steps.
        /// </summary>
        private class Sequence
        {
            private long _totalSteps;
            private long _stepsComplete;

            /// <summary>
            /// Creates a new operation progress evaluator object.
            /// </summary>
            /// <param name="totalSteps">The total number of steps for this operation (this can be larger than the number 
            /// of steps in the calling progress bar).</param>
            public Sequence(long totalSteps)
            {
                _totalSteps = totalSteps;
            }

            /// <summary>
            /// Gets the current progress (as a percentage).
            /// </summary>
            public int Progress
            {
                get
                {
                    int result = 100;

                    // Zero or negative totals and finished sequences count as 100.
                    if (_totalSteps > 0 && _stepsComplete < _totalSteps)
                    {
                        // Truncated, not rounded: 2 of 3 steps gives 66.
                        result = (int)(100.0 / _totalSteps * _stepsComplete);
                    }

                    return result;
                }
            }

            public bool IsComplete
            {
                get { return _stepsComplete == _totalSteps; }
            }

            public long TotalSteps
            {
                get { return _totalSteps; }
            }


            public void StepCompleted()
			{
				StepsCompleted(1);
			}

            public void StepsCompleted(long numStepsJustCompleted)
            {
                // Overshoot is clamped to the total, so extra step calls cannot push progress past
                // 100.
                if (_stepsComplete + numStepsJustCompleted <= _totalSteps)
                {
                    _stepsComplete += numStepsJustCompleted;
                }
                else if (_stepsComplete + numStepsJustCompleted > _totalSteps)
                {
                        _stepsComplete = _totalSteps;
                }
                else if (_stepsComplete + numStepsJustCompleted < 0)
                {
                        _stepsComplete = 0;
                }
            }
        }
    }
}
