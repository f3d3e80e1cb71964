/*
 * Test operations built on AsynchronousOperation that report progress, honour cancellation, can
 * throw, and nest sub-operations. TimerOperation recurses to a given depth: each level runs its
 * cycles and either sleeps (at the leaf) or starts a child one level shallower, relaying the leaf
 * Iterated events upward. NudgeMeOperation and NudgeMeSubOperation block in 10 ms polling loops
 * until Nudge clears a hold flag, raising Held before each wait and Nudged after it. The outer one
 * sends Nudge to its current sub-operation while that is running. OperationState is a read-only
 * snapshot of progress, maximum and narrative, and StartsNullSubOperation hands null to
 * StartSubOperation.
 */
using System;
using System.Threading;
using System.ComponentModel;

namespace GetFeedback.NUnit {
	/// <summary>
	/// Leaf sleeps multiply with depth: with depth 2 and cycles 3, each of the 3 outer cycles
	/// starts a child that sleeps 3 times, giving 9 sleeps of _period milliseconds.
	/// </summary>
	public class TimerOperation : AsynchronousOperation {
		public TimerOperation(ISynchronizeInvoke target, int processDepth, int period, int cycles, bool throwsException) 
			: base(target, "An example AsynchronousOperation") {
			_processDepth = processDepth;
			_period = period;
			_cycles = cycles;
			_throwsException = throwsException;
			// Maximum equals the cycle count, so Progress runs from 1 up to cycles.
			Maximum = cycles;
			Progress = 0;
		}

		#region events
		public event EventHandler Iterated;
		#endregion
		
		#region task implementation
		protected override void DoWork() {
			string context = "TimerOperation.DoWork( Process depth: " + _processDepth + " Period: " + _period
				+ " Cycles: " + _cycles + " Throws exception: " + _throwsException + " )";

			Console.WriteLine(context + ": Started");
			for (int i = 0; i < _cycles; i++) {
				// Progress is set before the cancel check, so a canceled run still reports the
				// cycle it stopped on.
				Progress = i + 1;
				Console.WriteLine(context + ": " + i + " of " + _cycles);
				Console.WriteLine(ToString());
				// Cancel is checked only between cycles; a sleep or sub-operation already under
				// way is not interrupted here.
				if (CancelRequested) {
					AcknowledgeCancel(); 
					Console.WriteLine(context + ": CancelRequested, returning");
					return;
				}
				if (_processDepth <= 1)
					Sleep();
				else {
					TimerOperation sub = new TimerOperation(Target, _processDepth-1, _period, _cycles, _throwsException);
					// Each child is wired to SubOperationIterated, so subscribers of the top-level
					// operation see every leaf iteration at any depth.
					sub.Iterated += this.SubOperationIterated;
					StartSubOperation(sub);
				}
			}
			// This second check catches a cancel that arrived during the last cycle's sleep or
			// sub-operation, which the loop's own check never sees.
			if (CancelRequested) {
				AcknowledgeCancel(); 
				Console.WriteLine(context + ": CancelRequested, returning");
				return;
			}

			Console.WriteLine(context + ": Finished");
		}
		#endregion
		
		#region operation logic
		public bool ThrowsException {
			get { return _throwsException; }
			set { _throwsException = value; }
		}

		private void SubOperationIterated(object sender, EventArgs e) {
			Console.WriteLine("TimerOperation.SubOperationIterated");
			// Re-raises Iterated at this level, passing null arguments, once for each iteration of
			// the child.
			FireAsync(Iterated, null);
		}
		
		private void Sleep() {
			Console.WriteLine("TimerOperation.Sleep: started");
			// Iterated fires before the sleep, so it is raised even on the pass that then throws.
			FireAsync(Iterated);
			Thread.Sleep(_period);
			// The first leaf sleep throws after one period and ends that DoWork; in nested runs
			// the exception starts in the deepest child.
			if (_throwsException) {
				Console.WriteLine("TimerOperation: throwing exception");
				throw new  DivideByZeroException();
			}
			Console.WriteLine("TimerOperation.Sleep: finished");
		}
		#endregion

		#region Implementation
		private int _processDepth;
		private int _period;
		private int _cycles;
		private bool _throwsException;
		#endregion
	}
	
	public class NudgeMeOperation : AsynchronousOperation {
		public NudgeMeOperation(ISynchronizeInvoke target, int cycles, int subCycles) 
			: base(target, "Nudge me") {
			_cycles = cycles;
			_subCycles = subCycles;
			// Starting on hold makes the first cycle wait for a Nudge.
			_onHold = true;
			Maximum = cycles;
		}
		
		#region events
		public event EventHandler Held;
		public event EventHandler Nudged;
		#endregion

		#region operation api
		public void Nudge() {
			string context = "NudgeMeOperation.Nudge()";
			// With no sub-operation, or a finished one, the nudge releases this operation's own
			// wait; otherwise it goes to _sub.
			if (SubOperation == null || SubOperation.IsDone) {
				Console.WriteLine(context + ": setting _onHold to false");
				_onHold = false;
			}
			else {
				Console.WriteLine(context + ": calling _sub.Nudge()");
				_sub.Nudge();
			}
		}
		#endregion
		
		#region task implementation
		protected override void DoWork() {
			string context = "NudgeMeOperation.DoWork";
			
			Console.WriteLine(context + ": Started");

			// Each cycle consumes one nudge before the sub-operation, one for each of its
			// subCycles, and one after. With cycles 2 and subCycles 3, that comes to 10 nudges.
			for (int i = 0; i < _cycles; i++) {
				Progress = i + 1;
				Console.WriteLine(context + ": " + ToString());
				
				Console.WriteLine(context + ": Raising Held event (pre sub operation)");
				FireAsync(Held, null);
				// wait to be nudged.
				while (_onHold) {
					if (CancelRequested) {
						Console.WriteLine(context + ": Cancel requested, returning...");
						AcknowledgeCancel();
						return;
					}
					Thread.Sleep(10 /* msec */ );
				}
				Console.WriteLine(context + ": Raising Nudged event (pre sub operation)");
				FireAsync(Nudged, null);
				Console.WriteLine(context + ": Nudged (pre sub operation)");
				// Re-arming the hold makes the next wait require a fresh nudge.
				_onHold = true;
				
				// A new sub-operation is made each cycle, and _sub keeps the latest so Nudge can
				// reach it.
				_sub = new NudgeMeSubOperation(Target, _subCycles);
				_sub.Completed += (e, a) => Console.WriteLine(context + ": Sub operation completed event");
				_sub.Canceled +=  (e, a) => Console.WriteLine(context + ": Sub operation canceled event");
				_sub.Failed +=    (e, a) => Console.WriteLine(context + ": Sub operation failed event");
				// The sub-operation's Held and Nudged are re-raised from this operation, so a
				// caller listening only to the outer one knows when to nudge.
				_sub.Held +=      (e, a) => { 
					Console.WriteLine(context + ": Sub operation held event");
					Console.WriteLine(context + ": Raising Held event");
					FireAsync(Held, null);
				};
				_sub.Nudged +=    (e, a) => { 
					Console.WriteLine(context + ": Sub operation nudged event");
					Console.WriteLine(context + ": Raising Nudged event");
					FireAsync(Nudged, null);
				};
				StartSubOperation(_sub);
				Console.WriteLine(context + ": Returned from sub operation");

				Console.WriteLine(context + ": Raising Held event (post sub operation)");
				FireAsync(Held, null);
				// wait to be nudged.
				while (_onHold) {
					if (CancelRequested) {
						Console.WriteLine(context + ": Cancel requested, returning...");
						AcknowledgeCancel();
						return;
					}
					Thread.Sleep(10 /* msec */ );
				}
				Console.WriteLine(context + ": Raising Nudged event (post sub operation)");
				FireAsync(Nudged, null);
				Console.WriteLine(context + ": Nudged (post sub operation)");
				_onHold = true;
			}

			Console.WriteLine(context + ": Finished");
		}
		#endregion
		
		#region implementation
		private int _cycles;
		private int _subCycles;
		private bool _onHold;
		private NudgeMeSubOperation _sub;
		#endregion
	}

	/// <summary>
	/// Runs Maximum cycles, each blocked until one Nudge.
	/// </summary>
	public class NudgeMeSubOperation : AsynchronousOperation {
		public NudgeMeSubOperation(ISynchronizeInvoke target, int cycles) 
			: base(target, "Sub operation") {
			_onHold = true;
			Maximum = cycles;
		}
		
		#region events
		public event EventHandler Held;
		public event EventHandler Nudged;
		#endregion

		#region operation api
		public void Nudge() {
			// A nudge that arrives before the wait starts is not lost: the flag stays false, so
			// the loop is skipped and the hold is then re-armed.
			_onHold = false;
			Console.WriteLine("NudgeMeSubOperation.Nudge(): _onHold=" + _onHold);
		}

		public bool ThrowsException {
			get { return _throwsException; }
			set { _throwsException = value; }
		}
		#endregion
		
		#region task implementation
		protected override void DoWork() {
			string context = "NudgeMeSubOperation.DoWork";
			
			Console.WriteLine(context + ": Started");

			for (int i = 0; i < Maximum; i++) {
				Progress = i + 1;
				Console.WriteLine(context + ": " + ToString());
				// With ThrowsException set, the first cycle throws before any Held event, so no
				// nudge is needed to reach the failure.
				if (_throwsException) {
					Console.WriteLine(context + ": Throwing exception");
					throw new DivideByZeroException();
				}
				Console.WriteLine(context + ": Raising Held event");
				FireAsync(Held, null);
				// wait to be nudged.
				while (_onHold) {
					if (CancelRequested) {
						Console.WriteLine(context + ": Cancel requested, returning...");
						AcknowledgeCancel();
						return;
					}
					Thread.Sleep(10 /* msec */ );
				}
				Console.WriteLine(context + ": Raising Nudged event");
				FireAsync(Nudged, null);
				Console.WriteLine(context + ": Nudged");
				_onHold = true;
			}

			Console.WriteLine(context + ": Finished");
		}
		#endregion
		
		#region implementation
		private bool _onHold;
		private bool _throwsException;
		#endregion
	}

	/// <summary>
	/// Values are fixed at construction and exposed only through getters.
	/// </summary>
	public class OperationState {
		public OperationState (int progress, int maximum, string narrative) {
			_progress = progress;
			_maximum = maximum;
			_narrative = narrative;
		}

		public int Progress {
			get { return _progress; }
		}

		public int Maximum {
			get { return _maximum; }
		}

		public string Narrative {
			get { return _narrative; }
		}
		
		#region Implementation

		private int _progress;
		private int _maximum;
		private string _narrative;

		#endregion
	}

	public class StartsNullSubOperation : AsynchronousOperation {
		public StartsNullSubOperation (ISynchronizeInvoke target) : base (target, "starts null sub operation") {	
		}

		protected override void DoWork () {
			// Passes null as the sub-operation; what follows is decided by the base class.
			StartSubOperation (null);
		}
	}
}
