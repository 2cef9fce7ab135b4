/*
 * Rotates through two queues of tagged poll messages, high and low priority, and hands out one
 * message or a batch per call. Each queue has a PollData cursor: Index is the last item handed
 * out, LastIndex marks where the current cycle ends, Retired counts disabled items still in the
 * list, and DoneAll records that the cursor has reached LastIndex. GetNextPollMessages picks a
 * queue by weighting and has _nextItem advance that queue's cursor. _checkCycleComplete ends a
 * cycle once both queues are done or idle, then moves each end mark to the current cursor. Add,
 * Remove and ChangeMessageRepeatMode keep the cursors and counts consistent under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Janus.Debug;
using Janus.MessageHandler;
using Janus.Utils;

namespace Janus.Poller
{
	//*** ----- Classes PollMessageItem ------ ***//
	//
	// Class PollMessageItem: contains the queue message and options
	//
	public class PollMessageItem
	{
		public MessageItem Msg { get; set; }
		public string Tag { get; set; }
		public int Priority { get; set; }
		/// <summary>
		/// Holds POLL_DISABLE, POLL_SINGLE or POLL_REPEAT; a disabled item stays in its queue but
		/// is skipped and counted in Retired.
		/// </summary>
		public int Repeat { get; set; }

		public PollMessageItem (MessageItem messageItem, string tag, int priority, int repeat)
		{
			Msg = messageItem;
			Tag = tag;
			Priority = priority;
			Repeat = repeat;
		}

		public override string ToString ()
		{
			return string.Format ("Tag : {0} - Repeat : {1}", Tag, Repeat);
		}
	}

	//
	// Class PollData: contains the state data for each polling queue
	//
	class PollData 
	{
		/// <summary>
		/// Index -1 means nothing has been handed out yet, so the next advance lands on 0, and
		/// LastIndex -1 means no cycle end is set. Retired must equal the number of POLL_DISABLE
		/// items in the list, because _nextItem uses it to decide whether any active item is left.
		/// </summary>
		public int Index = -1, LastIndex = -1, Retired;
		public bool DoneAll;
	}

	///
	/// Class Poller: contains the individual queues and methods for interacting with the queue
	///
	public class Poller
	{
		protected static readonly Debug.Debug DBG = new Debug.Debug (typeof(Poller).FullName);

		/// <summary>
		/// The priority values double as indexes into the two queue arrays, so they must stay 0 and
		/// 1.
		/// </summary>
		public static int PRIORITY_HIGH = 0x00;
		public static int PRIORITY_LOW = 0x01;
		/// <summary>
		/// A disabled item is kept but skipped, a single item is polled once and then becomes
		/// disabled, and a repeating item is polled on every pass. POLL_DISABLE has the same number
		/// as PRIORITY_LOW but a separate meaning.
		/// </summary>
		public static int POLL_DISABLE = 0x01;
		public static int POLL_SINGLE = 0x02;
		public static int POLL_REPEAT = 0x03;

		/// <summary>
		/// _weighting is how many high picks may run in a row before one low pick. It starts at the
		/// initial weighting and becomes _standardWeighting after the first completed cycle, while
		/// _highCount counts the current run of high picks.
		/// </summary>
		int _standardWeighting = 10;
		int _weighting = 1;
		int _highCount;

		/// <summary>
		/// _pollCycleComplete is set when a cycle ends and cleared when PollCycleComplete reads it.
		/// _pollAllHigh makes each high pick return a batch.
		/// </summary>
		bool _pollCycleComplete;
		bool _pollAllHigh;

		List<PollMessageItem>[] _pollQueue = new[] {new List<PollMessageItem> (), new List<PollMessageItem> ()}; // 0 = High 1 = Low
		PollData[] _pollData = new []{new PollData (), new PollData ()}; // 0 = High 1 = Low
		Sync _pollerLock = new Sync ();

		public int Count
		{
			get { return _pollQueue[PRIORITY_HIGH].Count+_pollQueue[PRIORITY_LOW].Count; }
		}

		public Poller ()
		{
		}

		public Poller (int standardWeighting, int initialWeighting) : this (standardWeighting, initialWeighting, false)
		{
		}

		public Poller (int standardWeighting, int initialWeighting, bool pollAllHigh)
		{
			// A weighting of 0 falls back to the field defaults of 10 and 1.
			_standardWeighting = standardWeighting == 0 ? 10 : standardWeighting;
			initialWeighting = initialWeighting == 0 ? 01 : initialWeighting;
			_weighting = initialWeighting;
			_pollAllHigh = pollAllHigh;
		}

		public void Clear ()
		{
			try 
			{
				_pollerLock.Lock();
				DBG.d ("Clear : Removing all items");
				// Each cursor returns to its starting state, so the next pick begins at item 0.
				for(var q = PRIORITY_HIGH; q <= PRIORITY_LOW; q++)
				{
					_pollQueue[q].Clear ();
					_pollData[q].Index = -1;
					_pollData[q].LastIndex = -1;
					_pollData[q].Retired = 0;
					_pollData[q].DoneAll = false;
				}
			}
			catch(Exception ex)
			{
				DBG.e(string.Format("Poller.Clear: catch threadsafe exception  ::  {0}", ex));
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}

		public void Remove (string tag)
		{
			try 
			{
				_pollerLock.Lock();
				DBG.d (string.Format ("Clear : Removing {0}", tag));
				for(var i = PRIORITY_HIGH; i <= PRIORITY_LOW; i++)
				{
					var q = _pollQueue[i];
					var data = _pollData[i];

					for(var j = 0; j < q.Count(); )
					{
						var item = q[j];
						// A null tag matches every item, so Remove(null) empties both queues.
						if(tag != null && item.Tag != tag)
						{
							j++;
							continue;
						}

						// Retired drops with each removed disabled item so it still counts only
						// disabled items that are present.
						if(item.Repeat == POLL_DISABLE)
						{
							data.Retired--;
						}

						q.RemoveAt (j);

						// Shifting the cursor down keeps it on the same item. If the removed item
						// was the current one, Index moves to the item before it and the next
						// advance lands on the item that slid into slot j; for example, Index 2
						// with j 1 becomes 1, the same item.
						if(data.Index >= j && data.Index >= 0)
						{
							data.Index--;
						}

						// If the removed item was the cycle end, the end mark moves to the item
						// before it.
						if(data.LastIndex >= j && data.LastIndex >= 0)
						{
							data.LastIndex--;
						}
					}
				}
			}
			catch(Exception ex)
			{
				DBG.e(string.Format("Poller.Remove: catch threadsafe exception  ::  {0}", ex));
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}

		public bool ChangeMessageRepeatMode (string tag, int priority, int newMode)
		{
			var returnResult = false;

			try 
			{
				_pollerLock.Lock();
				DBG.d (string.Format ("ChangeMessageRepeatMode : Tag {0} - {1}", tag, newMode));
				// priority is not clamped here, so a value other than 0 or 1 throws, is logged
				// below, and the call returns false.
				var queue = _pollQueue[priority];
				// Only the first item with the tag is changed.
				var index = queue.FindIndex(m => m.Tag == tag);

				if(index != -1)
				{
					var item = _pollQueue[priority][index];
					// Retired changes only when the item crosses into or out of POLL_DISABLE. The
					// cursors are left alone, so a re-enabled item is polled when the rotation
					// next reaches its slot.
					if(item.Repeat == POLL_DISABLE && newMode != POLL_DISABLE)
					{
						_pollData[priority].Retired--;
					}
					else if(item.Repeat != POLL_DISABLE && newMode == POLL_DISABLE)
					{
						_pollData[priority].Retired++;
					}

					item.Repeat = newMode;
					
					DBG.d (string.Format ("ChangeMessageRepeatMode : Done : Tag {0}", tag));

					returnResult = true;
				}
				else
				{
					DBG.d (string.Format ("ChangeMessageRepeatMode : Failed : Could not find Tag: {0}", tag));
				}
			}
			catch(Exception ex)
			{
				DBG.e(string.Format("Poller.ChangeMessageRepeatMode: catch threadsafe exception  ::  {0}", ex));
			}
			finally
			{
				_pollerLock.Unlock();
			}

			return returnResult;
		}

		public bool ChangeMessageRepeatMode (string tag, int newMode)
		{
			// Both queues are always tried, even when the first call succeeds.
			var result = ChangeMessageRepeatMode (tag, PRIORITY_HIGH, newMode);
			var result2 = ChangeMessageRepeatMode (tag, PRIORITY_LOW, newMode);

			return result || result2;
		}

		public int HighPriorityQueueCount()
		{
			return _pollQueue[PRIORITY_HIGH].Count;
		}

		public int LowPriorityQueueCount()
		{
			return _pollQueue[PRIORITY_LOW].Count;
		}

		public void Add (MessageItem messageItem, string tag, int priority, int repeat)
		{
			// Out-of-range priorities are clamped rather than rejected.
			if(priority < PRIORITY_HIGH)
			{
				priority = PRIORITY_HIGH;
			}
			else if(priority > PRIORITY_LOW)
			{
				priority = PRIORITY_LOW;
			}

			try 
			{
				_pollerLock.Lock();
				var queue = _pollQueue[priority];
				var data = _pollData[priority];
				var newPollItem = new PollMessageItem (messageItem, tag, priority, repeat);

				var item = queue.FindIndex (m => m.Tag == newPollItem.Tag);

				// -1 when none is active: the new item then ends the cycle
				bool isLastItem = data.LastIndex == queue.Count () - 1 || data.LastIndex < 0;

				// An existing item with the same tag is replaced: the old one is removed and the
				// new one is appended, so a re-added tag moves to the back of the rotation.
				if(item >= 0)
				{
					var oldPollItem = queue[item];
					DBG.d ("Add : Queue Contains " + newPollItem.Tag + " - Removing Item from Queue and adding New Item");
					if(oldPollItem.Repeat == POLL_DISABLE)
					{
						data.Retired--;
					}

					queue.RemoveAt (item);

					// The items after it move up one, as in Remove
					if(data.Index >= item && data.Index >= 0)
					{
						data.Index--;
					}

					if(data.LastIndex >= item && data.LastIndex >= 0)
					{
						data.LastIndex--;
					}
				}

				queue.Add (newPollItem);

				if(repeat == POLL_DISABLE)
				{
					data.Retired++;
				}

				// When the cycle end was the last item, the end mark moves onto the new item so it
				// is polled before the cycle completes: with three items and LastIndex 2, adding a
				// fourth sets LastIndex 3. Otherwise the end mark stays put and the new item is
				// reached on a later pass.
				if(isLastItem)
				{
					data.LastIndex = queue.Count () - 1;
				}
			}
			catch(Exception ex)
			{
				DBG.e(string.Format("Poller.Add: catch threadsafe exception  ::  {0}", ex));
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}

		// Return next MessageItem
		public PollMessageItem GetNextPollMessage ()
		{
			// The batch flag is switched off for this one call so that only a single message comes
			// back, and then it is restored.
			var allHighCache = _pollAllHigh;
			_pollAllHigh = false;
			var messages = GetNextPollMessages ();

			_pollAllHigh = allHighCache;

			// Returns null when the chosen queue has no active item.
			if(messages.Count() == 0)
			{
				return null;
			}

			var item = messages[0];

			return item;
		}

		public List<PollMessageItem> GetNextPollMessages ()
		{
			try
			{
				_pollerLock.Lock(); // Add and Remove change the queues and indices too
				var queue = _pollQueue[PRIORITY_HIGH];
				var pollData = _pollData[PRIORITY_HIGH];

				// High is picked when the low queue is empty, or when high has active items and
				// fewer than _weighting high picks have run since the last low pick. With
				// weighting 10 and both queues active, ten high messages are followed by one low
				// message, which resets _highCount.
				var priority = _pollQueue[PRIORITY_LOW].Count == 0 || (queue.Count () - pollData.Retired > 0 && _highCount < _weighting) ? PRIORITY_HIGH : PRIORITY_LOW;

				var messages = new List<PollMessageItem> ();
				var cycleComplete = false;

				queue = _pollQueue[priority];
				pollData = _pollData[priority];

				// In batch mode the high cursor restarts at item 0 and collects items until it
				// reaches the end mark or the whole cycle completes.
				if(priority == PRIORITY_HIGH && _pollAllHigh)
				{
					pollData.Index = -1;
					pollData.DoneAll = false;

					do
					{
						bool cc;
						var next = _nextItem (queue, pollData, out cc);
						if(next != null)
						{
							messages.Add (next);
						}

						cycleComplete = cycleComplete || cc;
					}
					while (!pollData.DoneAll && !cycleComplete);

					_highCount++;
				}
				else
				{
					bool cc;
					var next = _nextItem (queue, pollData, out cc);
					if(next != null)
					{
						messages.Add (next);
					}

					cycleComplete = cc;

					if(priority == PRIORITY_LOW)
					{
						_highCount = 0;
					}
					else
					{
						_highCount++;
					}
				}

				// Completing a cycle also switches the weighting from its initial value to the
				// standard one.
				if(cycleComplete)
				{
					_pollCycleComplete = true;
					_weighting = _standardWeighting;
				}

				return messages;
			}
			finally
			{
				_pollerLock.Unlock();
			}
		}

		// Returns the next polling message, advances the queue index through it's Q, manages
		// repeat/removal of singles, retires non active DISABLED items, and the cycle complete 
		// flag (for traffic randomization)
		PollMessageItem _nextItem (List<PollMessageItem> queue, PollData data, out bool cycleComplete )
		{
			PollMessageItem item = null;

			if(queue.Count () - data.Retired == 0)
			{
				cycleComplete = _checkCycleComplete ();
			}
			else
			{
				cycleComplete = false;
				// Loop through items until we get one that is not DISABLED & update our indexes and status flags
				do
				{
					// The cursor wraps, so Index 2 in a three-item queue goes to 0, and -1 goes to
					// 0. The loop ends because at least one item is not disabled.
					data.Index = data.Index == queue.Count () - 1 ? 0 : data.Index + 1;
					item = queue[data.Index];

					// Reaching the end mark makes this queue done for the cycle, but the cycle
					// completes only when the other queue is done or idle too.
					if(data.Index == data.LastIndex)
					{
						data.DoneAll = true;
						cycleComplete = _checkCycleComplete ();
					}
				} while (item.Repeat == POLL_DISABLE);
			}

			// A single-shot item is retired as soon as it is handed out.
			if(item != null && item.Repeat == POLL_SINGLE)
			{
				// Alter message packet Repeat status code
				item.Repeat = POLL_DISABLE;
				data.Retired++;

				// With no active items left, both cursors return to their empty state.
				if(data.Retired == queue.Count ())
				{
					data.Index = data.LastIndex = -1;
				}
				else if(data.Index == data.LastIndex)
				{
					// If the retired item was the cycle end, the cursor and end mark step back,
					// wrapping, to the nearest earlier active item, so the end mark stays on an
					// item that will be polled again.
					do
					{
						data.Index = data.Index > 0 ? data.Index - 1 : queue.Count () - 1;
					} while (queue[data.Index].Repeat == POLL_DISABLE);

					data.LastIndex = data.Index;
				}
			}

			DBG.v ("item: " + item + " q.index: " + data.Index + " .lastIndex: " + data.LastIndex + " .retired: " + data.Retired + " .doneAll: " + data.DoneAll +" cycleComplete: "+cycleComplete);

			return item;
		}

		bool _checkCycleComplete ()
		{
			var cycleComplete = true;

			for(var i = PRIORITY_HIGH; i <= PRIORITY_LOW; i++)
			{
				// A queue counts as finished when it has reached its end mark or has nothing
				// active.
				cycleComplete = cycleComplete && (_pollData[i].DoneAll || _pollQueue[i].Count()-_pollData[i].Retired == 0);
			}

			if(cycleComplete)
			{
				for(var i = PRIORITY_HIGH; i <= PRIORITY_LOW; i++)
				{
					// Each queue's current position becomes its next end mark, so the next cycle
					// runs one full lap from here.
					_pollData[i].LastIndex = _pollData[i].Index;
					_pollData[i].DoneAll = false;
				}
			}

			return cycleComplete;
		}

		// returns true if flag is set and resets it.
		public bool PollCycleComplete ()
		{
			// The flag is read and cleared in one call, so each completed cycle is reported once.
			var cycleComplete = _pollCycleComplete;
			_pollCycleComplete = false;
			return cycleComplete;
		}

		/// <summary>
		/// Logs the tag and repeat mode of every item, high queue first.
		/// </summary>
		public void Report ()
		{
			DBG.d ("Poll Queue Report");
			DBG.d ("-----------------");

			if(HighPriorityQueueCount() > 0)
			{
				DBG.d("High Priority");
				var q = _pollQueue[PRIORITY_HIGH];
				q.ForEach(m => {
					DBG.d (m.ToString());
				});
			}

			if(LowPriorityQueueCount () > 0)
			{
				DBG.d ("Low Priority");
				var q = _pollQueue[PRIORITY_LOW];
				q.ForEach(m => {
					DBG.d (m.ToString());
				});
			}
		}
	}
	//*** Poller ***///
}
