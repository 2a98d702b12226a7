/*
 * Turns a Ladybug-style analysis period, given as two "(month,day,hour)" strings, into the 1-based
 * hour numbers of a 365-day, 8760-hour year that fall inside it.
 */
using System;
using System.Collections.Generic;

namespace GalsaNex;

public static class AnalysisPeriod
{
	public static List<int> GetEvalHoursFromLadybug(IReadOnlyList<string> ladybugPeriod)
	{
		if (ladybugPeriod == null || ladybugPeriod.Count < 2)
		{
			throw new ArgumentException("Analysis period needs a start and an end entry, e.g. (1,1,1) and (12,31,24).");
		}

		var (startMonth, startDay, startHour) = ParsePeriodEntry(ladybugPeriod[0]);
		var (endMonth, endDay, endHour) = ParsePeriodEntry(ladybugPeriod[1]);

		// Here we define the time range to be contemplated for WPCs computing, based on the Date Entry in GalreDor GUI.
	    var zStartM = startMonth - 1;
	    var zEndM = Math.Min(endMonth, 12);  

	    var zStartD = startDay - 1;
	    var zEndD = Math.Min(endDay, 31);

	    var zStartH = startHour - 1;
	    var zEndH = Math.Min(endHour, 24);
		
		// Calculated Time-hours retrieval
		var cHourCountTotal = 0;
		var EvalHours = new List<int>();
		for (int months = 0; months < 12; months++)
		{
			for (int days = 0; days < DaysInMonth[months]; days++)
			{
				for (int hours = 0; hours < 24; hours++)
				{
					cHourCountTotal++;
					// Month, day and hour are tested separately, so the result is a box and not a
					// continuous span: (6,1,9) to (8,31,17) keeps hours 9 to 17, nine hours, of
					// every day from June to August.
					if (months >= zStartM && months < zEndM && days >= zStartD && days < zEndD && hours >= zStartH && hours < zEndH)
					{
						EvalHours.Add(cHourCountTotal);
					}
				}
			}
		}
		return EvalHours;
	}

	private static (int Month, int Day, int Hour) ParsePeriodEntry(string entry)
	{
		var parts = entry.Trim().TrimStart('(').TrimEnd(')').Split(',');
		if (parts.Length != 3)
		{
			throw new ArgumentException($"Invalid analysis period entry '{entry}', expected (month,day,hour).");
		}
		return (int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
	}

	private static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
}
