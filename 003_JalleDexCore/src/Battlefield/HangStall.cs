/*
 * Measures how long a watched window takes to answer requests. Waiting marks when an unanswered
 * request was first sent, and Answered closes that wait, recording it as a HangStall when it lasts
 * StallAfter or more; NotWatching pauses the clock. Every call passes the current time so that
 * Watching can total the time spent watching, and Summary and StallLine turn the results into
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
	public sealed class HangStall
	{
		public DateTime Began { get; }

		public TimeSpan Length { get; }

		public DateTime Ended => Began + Length;

		public HangStall(DateTime began, TimeSpan length)
		{
			Began = began;
			Length = length;
		}
	}

	public sealed class HangWatch
	{
		public static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(1.0);

		private readonly List<HangStall> _stalls = new List<HangStall>();

		/// <summary>
		/// Send time of the earliest request still unanswered; it is null while none is pending or
		/// while watching is paused.
		/// </summary>
		private DateTime? _waitingSince;

		private DateTime? _watchedFrom;

		private DateTime? _lastTold;

		private TimeSpan _watched;

		public int Answers { get; private set; }

		public TimeSpan Longest { get; private set; }

		public IReadOnlyList<HangStall> Stalls => _stalls;

		public HangStall LastStall
		{
			get
			{
				if (_stalls.Count != 0)
				{
					return _stalls[_stalls.Count - 1];
				}
				return null;
			}
		}

		/// <summary>
		/// The wait runs from the earliest pending send if Waiting was called, otherwise from this
		/// request's own send. For example, Waiting at 10:00:00 followed by an answer at 10:00:02.5
		/// records a 2.5 s stall starting at 10:00:00. Waits under one second only update Longest.
		/// </summary>
		public HangStep Answered(DateTime sent, DateTime now)
		{
			Watching(now);
			Answers++;
			DateTime dateTime = _waitingSince ?? sent;
			TimeSpan timeSpan = now - dateTime;
			_waitingSince = null;
			if (timeSpan > Longest)
			{
				Longest = timeSpan;
			}
			if (timeSpan < StallAfter)
			{
				return HangStep.Nothing;
			}
			_stalls.Add(new HangStall(dateTime, timeSpan));
			return HangStep.StallEnded;
		}

		public void Waiting(DateTime sent, DateTime now)
		{
			Watching(now);
			if (!_waitingSince.HasValue)
			{
				_waitingSince = sent;
			}
		}

		public void NotWatching(DateTime now)
		{
			Watching(now);
			// Clearing both means the paused stretch counts neither as watched time nor as a wait.
			_watchedFrom = null;
			_waitingSince = null;
		}

		public DateTime? WaitingSince => _waitingSince;

		public TimeSpan Watched => _watched;

		public static string StallLine(HangStall stall)
		{
			return string.Format(CultureInfo.InvariantCulture, "Bannerlord stopped answering for {0:0.0} s, from {1:HH:mm:ss} to {2:HH:mm:ss}.", stall.Length.TotalSeconds, stall.Began, stall.Ended);
		}

		public string Summary(string battleId)
		{
			// The trailing note appears only while a wait is still open, and it is measured up to
			// the most recent call.
			string text = ((_waitingSince.HasValue && _lastTold.HasValue) ? string.Format(CultureInfo.InvariantCulture, " It was {0:0.0} s without an answer, from {1:HH:mm:ss}, when the watch ended.", (_lastTold.Value - _waitingSince.Value).TotalSeconds, _waitingSince.Value) : string.Empty);
			if (Answers == 0)
			{
				return string.Format(CultureInfo.InvariantCulture, "HANG WATCH ({0}, the battle): Bannerlord's window never answered (watched {1}), so nothing is known of its stalls.{2}", battleId, Span(_watched), text);
			}
			string text2 = string.Format(CultureInfo.InvariantCulture, "HANG WATCH ({0}, the battle): watched {1}, {2:N0} answer(s), the longest wait for one {3:0.0} s; ", battleId, Span(_watched), Answers, Longest.TotalSeconds);
			if (_stalls.Count == 0)
			{
				return text2 + string.Format(CultureInfo.InvariantCulture, "Bannerlord never went {0:0} s without answering.", StallAfter.TotalSeconds) + text;
			}
			string value = string.Join("; ", _stalls.Select((HangStall s) => string.Format(CultureInfo.InvariantCulture, "{0:0.0} s from {1:HH:mm:ss}", s.Length.TotalSeconds, s.Began)));
			return text2 + string.Format(CultureInfo.InvariantCulture, "{0} stall(s) of {1:0} s or more: {2}.", _stalls.Count, StallAfter.TotalSeconds, value) + text;
		}

		private void Watching(DateTime now)
		{
			// Time accumulates only while a start point exists and the clock moves forward, so a
			// call after NotWatching, or one with an earlier time, adds nothing.
			if (_watchedFrom.HasValue && now > _watchedFrom.Value)
			{
				_watched += now - _watchedFrom.Value;
			}
			_watchedFrom = now;
			_lastTold = now;
		}

		private static string Span(TimeSpan span)
		{
			// Under a minute this gives whole seconds; otherwise it gives minutes plus the seconds
			// part, so 125 s gives "2 min 5 s".
			if (!(span.TotalMinutes >= 1.0))
			{
				return string.Format(CultureInfo.InvariantCulture, "{0:0} s", span.TotalSeconds);
			}
			return string.Format(CultureInfo.InvariantCulture, "{0} min {1} s", (int)span.TotalMinutes, span.Seconds);
		}
	}
}
