/*
 * Turns text listing integers and inclusive ranges into a list of distinct integers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Crestron.SimplSharp;                          				

using Janus.Crestron.AudioControl.DirectorAndCM;

namespace Janus.Utils
{
	public class StringHelpers
	{

		/// <summary>
		/// For example, "1-3,5,2" gives 1,2,3,5, with the repeated 2 dropped. Null or empty text
		/// gives an empty list, and a non-numeric piece makes Int32.Parse throw.
		/// </summary>
		public static List<int> RangeToList( string text ) { 
			var results = new List<int>();

			if( !String.IsNullOrEmpty(text) ) {
				if (text.Contains(",") || text.Contains("-")) {
					var strRangeArray = text.Split (',');
					if (strRangeArray != null)
						foreach (var strRange in strRangeArray) {
							if (!String.IsNullOrEmpty (strRange)) {
								if (strRange.Contains ("-")) {
									var strRanges = strRange.Split ('-'); //strRanges[0] = start of range, strRanges[1] = end of range
									// Pieces that do not split into exactly two non-empty parts,
									// such as "-3" or "1-2-3", are skipped.
									if (strRanges.Length == 2
										  && !String.IsNullOrEmpty (strRanges [0])
										  && !String.IsNullOrEmpty (strRanges [1])) {
										var start = Int32.Parse (strRanges [0]);
										var end = Int32.Parse (strRanges [1]);
										// A reversed range such as "5-3" adds nothing.
										if (start <= end) {
											// The range is inclusive, so "3-6" gives length 4 and
											// adds 3,4,5,6.
											var length = (end - start) + 1;
											var rangeOfInts = Enumerable.Range (start, length);
											results.AddRange (rangeOfInts);
										}
									}
								} else
									results.Add (Int32.Parse (strRange));
							}
						}
				} else if( !text.Contains("-") ) 
					results.Add(Int32.Parse(text));
			}

			// Duplicates are only possible with more than one entry, so smaller lists skip the
			// Distinct pass.
			if( results.Count > 1 ) 
				results = results.Distinct().ToList();
			
			return results;
		}
		
	}
}
