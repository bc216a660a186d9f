/*
 * Splits an HBCI message into segments of data element groups in one pass. An apostrophe ends a
 * segment, a plus starts a group and a colon ends an element. A question mark makes the next
 * character literal, and @n@ makes the next n characters raw data.
 */
using System.Collections.Generic;

namespace LanteVio.Protocols.HBCI
{
	public class HBCIParser
	{
		private string _CurrentData;
		private DataElementGroup _CurrentGroup;
		private List<DataElementGroup> _CurrentGroups;
		private List<Segment> _Segments;

		public IEnumerable<Segment> Segments
		{
			get
			{
				return _Segments;
			}
		}

		public HBCIParser(string input)
		{
			bool isEscaped = false;
			_CurrentData = "";

			_CurrentGroups = null;
			_CurrentGroup = null;
			_Segments = new List<Segment>();

			OnNewSegment();

			bool binaryData = false;
			int binaryDataLength = 0;

			foreach (char b in input)
			{
				// Pending raw characters after the closing @ are copied without treating
				// separators or escapes, so "@3@a+b" yields the element "a+b".
				if (!binaryData && binaryDataLength > 0)
				{
					_CurrentData += b;
					binaryDataLength--;
					continue;
				}

				if (!isEscaped)
				{
					switch (b)
					{
						case '?':
							isEscaped = true;
							break;
						case '@':
							binaryData = !binaryData;
							break;
						case ':':
							OnComplete();
							break;
						case '+':
							OnComplete();
							OnNewGroup();
							break;
						case '\'':
							OnComplete();
							OnNewSegment();
							break;
						default:
							if (binaryData)
							{
								// Between the two @ signs, digits build the length: "12" gives
								// 1*10+2.
								binaryDataLength = binaryDataLength * 10 + int.Parse("" + b);
							}
							else
							{
								_CurrentData += b;
							}
							break;
					}
				}
				else
				{
					_CurrentData += b;
					isEscaped = false;
				}
			}

			EndOfMessage();
		}

		private void EndOfMessage()
		{

		}

		/// <summary>
		/// Text after the last apostrophe never becomes a segment, since nothing adds the pending
		/// groups at the end.
		/// </summary>
		private void OnNewSegment()
		{
			if (_CurrentGroups != null && _CurrentGroups.Count > 0)
			{
				_Segments.Add(Segment.FromGroups(_CurrentGroups));
			}

			_CurrentGroups = new List<DataElementGroup>();
			OnNewGroup();
		}

		private void OnComplete()
		{
			_CurrentGroup.Elements.Add(_CurrentData);
			_CurrentData = "";
		}

		private void OnNewGroup()
		{
			_CurrentGroup = new DataElementGroup();
			_CurrentGroups.Add(_CurrentGroup);
		}
	}
}
