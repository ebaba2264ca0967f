/*
 * Interprets a stream of terminal output on top of TerminalScreen and turns local key and mouse
 * input into byte sequences for the Connection sink. Write walks the text, flushing printable runs
 * through WriteText and handing each ESC to ProcessANSICode, which routes OSC payloads to
 * ProcessVT103OSC and CSI sequences to HandleCsi; mode switches go through SetTerminalFeature. A
 * sequence cut off at the end of a chunk is kept in _PartialInput and put in front of the next
 * Write, so callers may split output anywhere. Mouse reports depend on MouseMode, set through DEC
 * private modes, and on the button state stored by the last button event. Further methods edit the
 * active buffer as whole lines for callers that append, tag, replace and read back wrapped text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dravidor.ObjectSystem.Keyboard;

public class PageCache : TerminalScreen
{
	public const string TerminalType = "xterm";
	bool _DisplayConsoleCharacters;
	int _MaxPayloadSize;
	ITerminalSink _Connection;
	/// <summary>
	/// Tail of an escape sequence that ended before the input did; Write prepends it to the next
	/// chunk and Reset discards it.
	/// </summary>
	string _PartialInput;
	/// <summary>
	/// Caret saved by ESC 7 and restored by ESC 8; restoring before any save yields the default
	/// position.
	/// </summary>
	TextPosition2 _StoredCoordinates;
	/// <summary>
	/// Title stack for CSI 22 t (push) and CSI 23 t (pop), created on first push.
	/// </summary>
	Stack<string> _SavedTitles;
	string _CurrentDirectory;
	/// <summary>
	/// Set by ESC = and cleared by ESC &gt;; SendKey passes it to the key formatter.
	/// </summary>
	bool _KeypadApplicationMode;
	/// <summary>
	/// DEC private mode 1; also passed to the key formatter by SendKey.
	/// </summary>
	bool _CursorBackwardMode;
	bool _PasteBracketsEnabled;
	MouseMode2 _MouseEmulationMode;
	/// <summary>
	/// Handle from View.BeginTrackingMouse; the MouseMode setter disposes it on every mode change.
	/// </summary>
	IDisposable _MouseTrackingDisposable;
	ViewSize _ClipRegion;
	/// <summary>
	/// Button code meaning no button is held; motion in ButtonEvent mode is dropped while the
	/// stored button equals it.
	/// </summary>
	const int ReleasedMouseButton = 3;
	public bool ShowControlCodes { get => _DisplayConsoleCharacters; set => _DisplayConsoleCharacters = value; }
	/// <summary>
	/// Zero disables the truncation in Write.
	/// </summary>
	public int MaxPendingLength { get => _MaxPayloadSize; set => _MaxPayloadSize = value; }
	public int TabWidth { get => _TabSize; set => _TabSize = value; }
	public ITerminalSink Connection { private get => _Connection; set => _Connection = value; }
	int _TabSize = 8;
	readonly IKeyFormatter _KeyFormatter = new KeyMapper();
	/// <summary>
	/// On/off state of each DEC private mode, indexed by mode number; numbers of 1100 and above are
	/// applied but not recorded, so CSI ? s and CSI ? r skip them.
	/// </summary>
	bool[] _CompatibleEmulationFeatures = new bool[1100];
	bool[] _PreservedCompatibleEmulationFeatures = new bool[1100];
	/// <summary>
	/// Starts off-screen so the first motion report after a mode change is never taken for a
	/// repeat.
	/// </summary>
	TextPosition2 _LastMouseCoordinates = new TextPosition2(-1, -1);
	/// <summary>
	/// Last button code from a button event, reused for motion reports.
	/// </summary>
	int _MouseEventFilter = ReleasedMouseButton;

	public PageCache(IEditorSurface host) : base(host)
	{
	}

	/// <summary>
	/// Output is handled inside one BeginBatch/EndBatch pair; text between control characters is
	/// written in runs, and each control character below space moves the caret, beeps, or starts an
	/// escape sequence.
	/// </summary>
	public void Write(string value)
	{
		if (_PartialInput != null)
		{
			// A null value with a pending fragment processes just the fragment.
			value = _PartialInput + value;
			_PartialInput = null;
		}
		if (value == null)
			return;
		if (MaxPendingLength != 0 && value.Length > MaxPendingLength)
		{
			// Only the newest output is kept. Example: MaxPendingLength 100 and 150 characters
			// give the marker "skipped 50 bytes" followed by the last 100 characters; the marker's
			// own CR LF are then handled as control characters.
			value = string.Format("\r\n--- skipped {0} bytes ---\r\n", value.Length - MaxPendingLength) + value.Substring(value.Length - MaxPendingLength);
			System.GC.Collect();
		}
		// Index where the current printable run begins.
		int start = 0;

		try
		{
			// The finally block ends the batch even when a handler throws.
			BeginBatch();
			for (int i = 0; i < value.Length; i++)
			{
				// The run before the control character is flushed first so text and caret moves
				// keep their order.
				if (value[i] < ' ')
				{
					WriteText(value.Substring(start, i - start), true);
					if (value[i] != '\x1B')
						ReleaseLinkTracker();
					// Skips the control character; for ESC this is advanced further below.
					start = i + 1;

					switch (value[i])
					{
						case '\r':
							AddConsoleString("<CR>");
							// Carriage return subtracts the current column, landing on column 0.
							MoveCaretBy(-CaretPosition.Column, 0, false);
							continue;
						case '\n':
							AddConsoleString("<LF>");
							MoveCaretBy(0, 1, true);
							continue;
						case '\t':
							AddConsoleString("<TAB>");
							// Moves by the distance Tabs reports to the next stop for the current
							// column and TabWidth.
							MoveCaretBy(Tabs.TabIntervalAfter(CaretPosition.Column, TabWidth), 0, false);
							continue;
						case '\a':
							AddConsoleString("<BEL>");
							View.Beep();
							continue;
						case '\b':
							AddConsoleString("<BACK>");
							// Backspace at column 0 wraps to the last visible column of the row
							// above.
							if (CaretPosition.Column == 0)
								MoveCaretBy(View.VisibleColumns - 1, -1, false);
							else
								MoveCaretBy(-1, 0, false);
							continue;
						case '\x001B':
							int nLength;
							string echo;
							// ProcessANSICode returns how many characters it consumed from the ESC
							// on, or the whole remainder when it stored a partial sequence, so the
							// rest of the chunk is skipped.
							nLength = ProcessANSICode(value, i, out echo);
							// The loop increment and the earlier start = i + 1 each cover one
							// character. Example: "\x1B[2J" with ESC at 5 returns 4, so i becomes
							// 8 and the loop resumes at 9, while start goes from 6 to 9.
							i += nLength - 1;
							start += nLength - 1;
							if (echo != null)
								WriteText(echo, true);
							continue;
						// VT, FF and any unlisted control character fall through to the optional
						// visible rendering below.
						case '\v':
						case '\f':
							break;
					}
					// Shows the character code, e.g. a form feed appears as "\12".
					if (ShowControlCodes)
						WriteText(string.Format("\\{0}", (int)value[i]), true);
				}
			}
			// Flushes text after the last control character.
			if (start < value.Length)
				WriteText(value.Substring(start, value.Length - start), true);
		}
		finally
		{
			EndBatch();
		}
	}

	/// <summary>
	/// Builds the SGR foreground code 30 + c; c = 1 gives ESC[31m.
	/// </summary>
	public static string ColorSequence(int c)
	{
		return string.Format("{0}[{1}m", '\x001B', 30 + c);
	}

	public static string Colorize(string s, int c)
	{
		return ColorSequence(c) + s + ResetSequence;
	}

	/// <summary>
	/// Dispatches on the character after ESC and returns the number of characters consumed starting
	/// at index. An incomplete sequence is stored in _PartialInput and its full length returned; an
	/// unrecognised second character consumes two. The optional trace only collects descriptions.
	/// </summary>
	private int ProcessANSICode(string value, int index, out string echo, EscapeTrace c = null)
	{
		echo = null;
		if (c != null)
			c.SetRawString(value, index);
		// A lone ESC at the end of the chunk is kept until more input arrives.
		if(index + 1 >= value.Length)
		{
			_PartialInput = value.Substring(index);
			return 1;
		}

		switch (value[index + 1])
		{
			case ']':
				int nStEnd = EscapeSequenceParser.FindOscTerminator(value, index + 1, out int nBelEnd);
				if (nStEnd == -1)
				{
					if (c != null)
						c.ReportFault("Invalid ST/BEL");
					_PartialInput = value.Substring(index);
					return _PartialInput.Length;
				}
				// The payload between ']' and the terminator is split at the first ';' only, so
				// "0;a;b" yields code "0" and text "a;b".
				ProcessVT103OSC(value.Substring(index + 2, nStEnd - index - 2).Split(';', 2), c);
				return nBelEnd + 1;
			case '[':
				// -1 means the final command character has not arrived yet.
				int nCloseCommand = EscapeSequenceParser.FindCsiTerminator(value, index + 2);
				if (nCloseCommand == -1)
				{
					if (c != null)
						c.ReportFault("Invalid CSI" );
					_PartialInput = value.Substring(index);
					return _PartialInput.Length;
				}
				int DECPrivateCommandOffset = 0;
				// A leading '?' marks a DEC private command; the offset drops it from the
				// parameters. Example: "\x1B[?25h" gives command 'h', parameters ["25"], DEC true,
				// and consumes 6 characters.
				if (value[index + 2] == '?')
					DECPrivateCommandOffset = 1;
				HandleCsi(value[nCloseCommand],
					value.Substring(index + 2 + DECPrivateCommandOffset, nCloseCommand - index - 2 - DECPrivateCommandOffset).Split(';'),
					DECPrivateCommandOffset != 0, c);
				return nCloseCommand - index + 1;
			case ' ':
			case '#':
			case '%':
			case '(':
			case ')':
			case '*':
			case '+':
				// These introducers take exactly one more character; all three are consumed and
				// only reported to the trace.
				if (value.Length - index < 3)
				{
					_PartialInput = value.Substring(index);
					return _PartialInput.Length;
				}
				if(c != null)
					c.ReportWarning("[ESC]" + value.Substring(index, 2));
				return 3;
			case '>':
				_KeypadApplicationMode = false;
				if (c != null)
					c.WroteCommand("DECKPNM");
				return 2;
			case '=':
				_KeypadApplicationMode = true;
				if (c != null)
					c.WroteCommand("DECKPAM");
				return 2;
			case '7':
				if (c != null)
					c.WroteCommand("Save cursor");
				_StoredCoordinates = CaretPosition;
				return 2;
			case '8':
				if (c != null)
					c.WroteCommand("Restore cursor");
				CaretPosition = _StoredCoordinates;
				return 2;
			case 'H':   //Tab setting
				if (c != null)
					c.WroteCommand("Set tab");
				Tabs.SetCharTab(CaretPosition.Column);
				return 2;
			case 'c':
				if (c != null)
					c.WroteCommand("Reset");
				Reset();
				return 2;
			case 'D':
				if (c != null)
					c.WroteCommand("Remove lines");
				// On the bottom row of an active scroll region this calls InsertLinesAt at the
				// region top instead of moving the caret down.
				if (HasScrollRegion && CaretPosition.Row == ScrollRegionBottom)
					InsertLinesAt(ScrollRegionTop, 1);
				else
					MoveCaretBy(0, 1, true);
				return 2;
			case 'M':
				if (c != null)
					c.WroteCommand("Add lines");
				// Mirror of ESC D: on the region's top row DeleteLines is called there instead of
				// moving up.
				if (CaretPosition.Row == ScrollRegionTop)
					DeleteLines(ScrollRegionTop, 1, true);
				else
					MoveCaretBy(0, -1, true);
				return 2;
			case 'E':
				if (c != null)
					c.WroteCommand("Got to next line");
				MoveCaretBy(-CaretPosition.Column, 1, true);
				return 2;
		}
		// Any other second character: ESC and that character are consumed with no effect.
		return 2;
	}

	private void ProcessVT103OSCCommand(string v)
	{
	}

	public string CurrentDirectory { get => _CurrentDirectory; private set => _CurrentDirectory = value; }

	/// <summary>
	/// Runs one CSI command selected by its final character. Counts use nFirstParam, which is 1
	/// when the first field is missing or not a number, while erase and tab-clear modes use
	/// nParamValue, which is 0 then. Returns false for unknown commands and unhandled 't' requests,
	/// true otherwise.
	/// </summary>
	internal bool HandleCsi(char cCommand, string[] Params, bool DECOperation, EscapeTrace echo = null)
	{
		if (echo != null)
			echo.ReportWarning(string.Format("Unknown CSI command: {2}{0}, DEC={1}", cCommand, DECOperation, string.Join(";", Params)));

		int[] v;
		int nParamValue = 0;
		int nFirstParam = 1;
		// An explicit "0" parses, so CSI 0 A moves zero rows; an empty field as in "\x1B[J" leaves
		// nParamValue 0.
		if (Params.Length != 0 && int.TryParse(Params[0], out nParamValue))
			nFirstParam = nParamValue;
		switch (cCommand)
		{
			case '@':
				InsertBlanks(nFirstParam, ' ');
				if (echo != null)
					echo.WroteCommand(string.Format("Insert char at {0}", nFirstParam));
				break;
			case 'A':
				if (echo != null)
					echo.WroteCommand(string.Format("Go up {0}", nFirstParam));
				MoveCaretBy(0, -nFirstParam, false);
				break;
			case 'B':
				if (echo != null)
					echo.WroteCommand(string.Format("Go down {0}", nFirstParam));
				MoveCaretBy(0, nFirstParam, false);
				break;
			case 'C':
				if (echo != null)
					echo.WroteCommand(string.Format("Go left {0}", nFirstParam));
				MoveCaretBy(nFirstParam, 0, false);
				break;
			case 'D':
				if (echo != null)
					echo.WroteCommand(string.Format("Go right {0}", nFirstParam));
				MoveCaretBy(-nFirstParam, 0, false);
				break;
			case 'E':
				if (echo != null)
					echo.WroteCommand(string.Format("Go to start of relative line {0}", nFirstParam));
				MoveCaretBy(-CaretPosition.Column, nFirstParam, false);
				break;
			case 'F':
				if (echo != null)
					echo.WroteCommand(string.Format("Go to start of relative line -{0}", nFirstParam));
				MoveCaretBy(-CaretPosition.Column, -nFirstParam, false);
				break;
			case 'G':
			case '`':
				if (echo != null)
					echo.WroteCommand(string.Format("Set X= {0}", nFirstParam));
				// 1-based column, capped at the last visible column.
				CaretPosition = new TextPosition2(Math.Min(nFirstParam - 1, View.VisibleColumns - 1), CaretPosition.Row);
				break;
			case 'H':
			case 'f':
				// Both fields default to 1, so "\x1B[H" puts the caret at (0,0); v[0] is the row
				// and v[1] the column.
				v = GetParams(Params, 1, 1);
				if (echo != null)
					echo.WroteCommand(string.Format("GOTOXY {0}, {1}", v[1], v[0]));

				var desc = ClipRegion;
				// With the caret one column past the end of the last clip row and the target being
				// column 1 of that same row, the row is marked as wrapping before the move.
				// Example: 80x24, caret (80,23), CSI 24;1 H.
				if(desc.HasArea && CaretPosition.Row == ClipRegion.Rows - 1 && CaretPosition.Column == ClipRegion.Columns && v[0] == ClipRegion.Rows && v[1] == 1)
					ActiveBuffer.Attributes.MarkPendingWrap(CaretPosition.Row);
				CaretPosition = new TextPosition2(Math.Min(v[1] - 1, View.VisibleColumns - 1), v[0] - 1);
				break;
			case 'd':
				if (echo != null)
					echo.WroteCommand(string.Format("Set Y= {0}", nFirstParam));
				// Sets only the row, 1-based.
				CaretPosition = new TextPosition2(CaretPosition.Column, nFirstParam - 1);
				break;
			case 'I':
				if (echo != null)
					echo.WroteCommand(string.Format("Go {0} tabs", nFirstParam));
				for (int i = 0; i < nFirstParam; i++)
					MoveCaretBy(Tabs.TabIntervalAfter(CaretPosition.Column, TabWidth), 0, false);
				break;
			case 'J':
				if (echo != null)
					echo.WroteCommand(string.Format("Erase terminal {0} @{1}", (EraseDisplayMode)nParamValue, CaretPosition));
				// Modes outside 0..2 erase nothing, but a full redraw is still requested.
				if ((nParamValue >= 0) && (nParamValue <= 2))
					EraseDisplay((EraseDisplayMode)nParamValue);
				RequestFullRedraw();
				break;
			case 'K':
				if (echo != null)
					echo.WroteCommand(string.Format("Erase line {0} @{1} (WindowStart={2})", (EraseLineMode)nParamValue, CaretPosition, ActiveBuffer.TopLine));
				if ((nParamValue >= 0) && (nParamValue <= 2))
					EraseLine((EraseLineMode)nParamValue);
				RequestFullRedraw();
				break;
			case 'L':
				if (echo != null)
					echo.WroteCommand(string.Format("Insert {0} lines", nFirstParam));
				DeleteLines(CaretPosition.Row, nFirstParam, true);
				break;
			case 'M':
				if (echo != null)
					echo.WroteCommand(string.Format("Remove {0} lines", nFirstParam));
				InsertLinesAt(CaretPosition.Row, nFirstParam);
				break;
			case 'P':
				if (echo != null)
					echo.WroteCommand(string.Format("Erase {0} chars", nFirstParam));
				DeleteCharacters(nFirstParam);
				break;
			case 'S':
				if (echo != null)
					echo.WroteCommand(string.Format("Remove {0} lines from clip region top", nFirstParam));
				InsertLinesAt(ScrollRegionTop, nFirstParam);
				break;
			case 'T':
				if (echo != null)
					echo.WroteCommand(string.Format("Insert {0} lines to clip region top", nFirstParam));
				DeleteLines(ScrollRegionTop, nFirstParam, true);
				break;
			case 'X':
				if (echo != null)
					echo.WroteCommand(string.Format("Pad {0} chars", nFirstParam));
				WriteText(new string(' ', nFirstParam), false);
				break;
			case 'Z':
				if (echo != null)
					echo.WroteCommand(string.Format("Go {0} tabs back", nFirstParam));
				for (int i = 0; i < nFirstParam; i++)
					MoveCaretBy(-Tabs.TabIntervalBefore(CaretPosition.Column), 0, false);
				break;
			case 'b':
				if (echo != null)
					echo.WroteCommand("Clone char");
				RepeatPreviousChar(nFirstParam);
				break;
			case 'g':
				if (echo != null)
					echo.WroteCommand("Clear/reset tab");
				// 0 clears the stop at the caret column, 3 clears every stop; other values do
				// nothing.
				switch (nParamValue)
				{
					case 0:
						Tabs.ClearCursorTab(CaretPosition.Column);
						break;
					case 3:
						Tabs.ClearAllTabs();
						break;
				}
				break;
			case 'm':
				// Each field is applied in order; a field that fails to parse counts as 0 and
				// resets the style. Colours are stored as index + 1 so 0 means default: 31 sets
				// Foreground 2, and 38;5;196 sets 197 and skips its two extra fields.
				for (int i = 0; i < Params.Length; i++)
				{
					int code;
					int.TryParse(Params[i], out code);
					if (30 <= code && code <= 37)
					{
						CurrentStyle.Foreground = (byte)(1 + code - 30);
					}
					else if (40 <= code && code <= 47)
					{
						CurrentStyle.Background = (byte)(1 + code - 40);
					}
					else if (code == 0)
					{
						CurrentStyle = default(CellStyle);
					}
					else if (code == 1)
					{
						CurrentStyle.IsBright = true;
					}
					else if (code == 21) //Reset bold
					{
						CurrentStyle.IsBright = false;
					}
					else if (code == 7)
					{
						CurrentStyle.IsInverse = true;
					}
					else if (code == 27)
					{
						CurrentStyle.IsInverse = false;
					}
					else if (code == 38 && i + 2 < Params.Length && Params[i + 1] == "5")
					{
						int iParam;
						if (int.TryParse(Params[i + 2], out iParam))
							CurrentStyle.Foreground = (short)(iParam + 1);
						i += 2;
					}
					else if (code == 39)
					{
						CurrentStyle.Foreground = 0;
					}
					else if (code == 48 && i + 2 < Params.Length && Params[i + 1] == "5")
					{
						int iParam;
						if (int.TryParse(Params[i + 2], out iParam))
							CurrentStyle.Background = (short)(iParam + 1);
						i += 2;
					}
					else if (code == 49)
					{
						CurrentStyle.Background = 0;
					}
					else if (90 <= code && code <= 97)	//"High intensity" colors
					{
						CurrentStyle.Foreground = (byte)(1 + code - 90);
						CurrentStyle.IsBright = true;
					}
					else if (100 <= code && code <= 107)
					{
						CurrentStyle.Background = (byte)(1 + code - 100);
						CurrentStyle.IsBright = true;
					}
				}
				if (echo != null)
					echo.WroteCommand(string.Format("SGR: {0}", CurrentStyle));

				break;
			case 'h':
			case 'l':
				// 'h' sets and 'l' clears each numeric field; DEC private values are also recorded
				// for CSI ? s and CSI ? r.
				foreach (var s in Params)
				{
					int icode;
					if (int.TryParse(s, out icode))
					{
						SetTerminalFeature(icode, DECOperation, cCommand == 'h', echo);
						if (DECOperation && icode < _CompatibleEmulationFeatures.Length)
							_CompatibleEmulationFeatures[icode] = (cCommand == 'h');
					}
				}
				break;
			case 'p':
				// Only a single "!" field is accepted, and it performs the full Reset.
				if (Params.Length == 1 && Params[0] == "!")
				{
					if (echo != null)
						echo.WroteCommand("Reset");
					Reset();
				}
				else if (echo != null)
					echo.WroteCommand("Unknown 'p' cmd");
				break;
			case 's':
				if (echo != null)
					echo.WroteCommand("Save features: " + string.Join(";", Params));
				// Without '?' this only reports to the trace.
				if (DECOperation)
				{
					foreach (var s in Params)
					{
						if (int.TryParse(s, out int icode))
						{
							if (icode < _CompatibleEmulationFeatures.Length)
								_PreservedCompatibleEmulationFeatures[icode] = _CompatibleEmulationFeatures[icode];
						}
					}
				}
				break;
			case 't':
				if (echo != null)
					echo.WroteCommand("Terminal command: " + string.Join(";", Params));
				// Window operations: 22 pushes the title, 23 pops it, 8;rows;columns reports a
				// size.
				if (Params.Length > 0 && int.TryParse(Params[0], out int iText))
				{
					switch (iText)
					{
						case 22:
							if (_SavedTitles == null)
								_SavedTitles = new Stack<string>();
							_SavedTitles.Push(Title);
							break;
						case 23:
							// Popping with no saved title leaves Title unchanged.
							if (_SavedTitles?.Count > 0)
								Title = _SavedTitles.Pop();
							break;
						case 8:
							if (Params.Length >= 3 && int.TryParse(Params[1], out int rows) && int.TryParse(Params[2], out int columns))
							{
								// The resize hook runs only when the reported size differs from
								// the view.
								if (columns != View.VisibleColumns || rows != View.VisibleLines)
									OnWindowResized(columns, rows);
							}
							break;
						default:
							return false;
					}
				}
				else
					return false;
				break;
			case 'r':
				// Restores each listed DEC mode from the saved copy and reapplies it; a mode never
				// saved restores as off.
				if (DECOperation)
				{
					if (echo != null)
						echo.WroteCommand("Restore features: " + string.Join(";", Params));
					foreach (var s in Params)
					{
						if (int.TryParse(s, out int icode))
						{
							if (icode < _CompatibleEmulationFeatures.Length)
							{
								SetTerminalFeature(icode, true, _PreservedCompatibleEmulationFeatures[icode], echo);
								_CompatibleEmulationFeatures[icode] = _PreservedCompatibleEmulationFeatures[icode];
							}
						}
					}
				}
				else
				{
					// Plain 'r' takes 1-based top and bottom rows, missing fields being 0. Example
					// on a 24-line view: "5;20" calls SetScrollRegion(4,19); an empty list, "0;24"
					// or "10;5" resets the region.
					if (Params.Length < 1 || !int.TryParse(Params[0], out int iFrom))
						iFrom = 0;
					if (Params.Length < 2 || !int.TryParse(Params[1], out int iTo))
						iTo = 0;
					if (iFrom == 0 && iTo == View.VisibleLines)
						iTo = iFrom = 0;
					if (iTo == 0 || iTo <= iFrom)
					{
						if (echo != null)
							echo.WroteCommand("Reset clip region");
						ResetScrollRegion();
					}
					else
					{
						if (echo != null)
							echo.WroteCommand(string.Format("Set clip region to {0}..{1}", iFrom, iTo));
						SetScrollRegion(iFrom - 1, iTo - 1);
					}
				}
				break;
			default:
				return false;
		}
		return true;
	}

	private void OnWindowResized(int columns, int rows)
	{
	}

	public bool BracketedPasteMode
	{
		get => _PasteBracketsEnabled;
		set => _PasteBracketsEnabled = value;
	}

	/// <summary>
	/// DEC modes: 1 cursor-key mode, 25 cursor visibility (inverted into HideCursor), 47 and 1049
	/// choose buffer 1 or 0 with 1049 also clearing on entry, 2004 bracketed paste, and the mouse
	/// modes. Of non-DEC modes only 4 is handled, copied into Overwrite. Unknown numbers are
	/// ignored.
	/// </summary>
	private void SetTerminalFeature(int nFeatureID, bool DECOperation, bool bSet, EscapeTrace c)
	{
		c?.WroteCommand(string.Format("Terminal feature: {0}", CurrentStyle));
		if (DECOperation)
		{
			switch (nFeatureID)
			{
				case 1:
					_CursorBackwardMode = bSet;
					break;
				case 25:
					View.HideCursor = !bSet;
					break;
				case 47:
				case 1049:
					ActiveBufferIndex = bSet ? 1 : 0;
					if (bSet && nFeatureID == 1049)
						EraseDisplay(EraseDisplayMode.WholeScreen);
					break;
				case 2004:
					BracketedPasteMode = bSet;
					break;
				case 9:
				case 1000:
				case 1001:
				case 1002:
				case 1003:
					// Mode numbers equal the MouseMode2 values, so the cast yields the matching
					// member.
					if (bSet)
						MouseMode = (MouseMode2)nFeatureID;
					else
						MouseMode = MouseMode2.None;
					break;
			}
		}
		else
		{
			if (nFeatureID == 4)
				Overwrite = bSet;
		}
	}
	private void ProcessVT103OSCWithMessage(string messageFormat, params object[] parameters)
	{
		AddConsoleString(string.Format(messageFormat, parameters));

	}

	/// <summary>
	/// Expects code and text from the two-way split: 0, 1 and 2 set Title, 7 stores the text as
	/// CurrentDirectory unchanged, 9001 is accepted with no effect, anything else returns false.
	/// </summary>
	bool ProcessVT103OSC(string[] parameters, EscapeTrace echo)
	{
		echo?.WroteCommand("OSC");

		if (parameters.Length < 2)
			return false;

		if (!int.TryParse(parameters[0], out var code) || parameters.Length < 2)
			return false;
		switch (code)
		{
			case 0:
			case 1:
			case 2:
				Title = parameters[1];
				return true;
			case 7:
				CurrentDirectory = parameters[1];
				return true;
			case 9001:
				return true;
		}
		return false;
	}

	/// <summary>
	/// Fills a result as long as the longer of the two arrays; missing or unparsable fields take
	/// the default at that index, or 0 beyond the defaults. Example: ["5",""] with defaults (1,1)
	/// gives [5,1].
	/// </summary>
	private static int[] GetParams(string[] values, params int[] defaults)
	{
		int[] result = new int[Math.Max(values.Length, defaults.Length)];
		for (int i = 0; i < result.Length; i++)
		{
			if (i >= values.Length || !int.TryParse(values[i], out result[i]))
				result[i] = i < defaults.Length ? defaults[i] : 0;
		}
		return result;
	}

	public override void LineFeed()
	{
		base.LineFeed();
		MouseMode = MouseMode2.None;
	}

	public event EventHandler ResetOccurred;

	/// <summary>
	/// The partial fragment is dropped so stale input is not prepended to the next Write; turning
	/// mouse mode off also disposes any tracking.
	/// </summary>
	public override void Reset()
	{
		base.Reset();
		MouseMode = MouseMode2.None;
		ResetOccurred?.Invoke(this, EventArgs.Empty);
		_PartialInput = null;
	}

	public MouseMode2 MouseMode
	{
		get => _MouseEmulationMode;
		set
		{
			// Same-mode assignments keep the current tracking and last position.
			if (value == _MouseEmulationMode)
				return;
			ActionDisposable.Dispose(ref _MouseTrackingDisposable);
			_MouseEmulationMode = value;
			_LastMouseCoordinates = new TextPosition2(-1, -1);
			if (value != MouseMode2.None)
				_MouseTrackingDisposable = View.BeginTrackingMouse();
		}
	}

	public ViewSize ClipRegion
	{
		get => _ClipRegion;
		set => _ClipRegion = value;
	}

	/// <summary>
	/// Builds a six-byte report: three fixed bytes, then button, column and row, each through
	/// GetMouseReportingValue; 0-based coordinates become 1-based. Example: button 0 at column 4,
	/// row 2 sends 32, 37, 35.
	/// </summary>
	private void SendMouseEvent(int v, int x, int y)
	{
		var data = new byte[6];
		data[0] = 27;
		data[1] = 91;
		data[2] = 77;
		data[3] = GetMouseReportingValue(v);
		data[4] = GetMouseReportingValue(x + 1);
		data[5] = GetMouseReportingValue(y + 1);
		SendBytes(data, Grade.Medium);
	}

	/// <summary>
	/// With mouse mode off the event is left unhandled; otherwise it is marked handled and routed
	/// by runtime type to the button, motion or wheel processor.
	/// </summary>
	public override void HandleInput(KeyboardEventArgs mouseEvent)
	{
		base.HandleInput(mouseEvent);
		if (_MouseEmulationMode == MouseMode2.None)
			return;
		mouseEvent.Handled = true;
		var m0 = mouseEvent as KeyboardEventArgs.KeyActionEventArgs;
		if (m0 != null)
		{
			ProcessMouseButtonEvent(m0);
			return;
		}
		var m1 = mouseEvent as KeyboardEventArgs.BasicKeyEventArgs;
		if (m1 != null)
		{
			ProcessMouseMoveEvent(m1);
			return;
		}
		var m2 = mouseEvent as KeyboardEventArgs.KeyCodeEventArgs;
		if (m2 != null)
		{
			ProcessMouseWheelEvent(m2);
			return;
		}
	}

	/// <summary>
	/// Repeat events map to the released code; Pressed, Released and Repeated map to 0, 2 and 1,
	/// other kinds are dropped. The code is stored for motion reports. X10 ignores repeats and
	/// sends no modifiers; Normal through AnyEvent add modifier bits; others send nothing.
	/// </summary>
	private void ProcessMouseButtonEvent(KeyboardEventArgs.KeyActionEventArgs m0)
	{
		int flags;
		if (m0.IsRepeat)
			flags = ReleasedMouseButton;
		else
		{
			switch (m0.Kind)
			{
				case KeyboardEventArgs.KeyAction.Pressed:
					flags = 0;
					break;
				case KeyboardEventArgs.KeyAction.Released:
					flags = 2;
					break;
				case KeyboardEventArgs.KeyAction.Repeated:
					flags = 1;
					break;
				default:
					return;
			}
		}
		_MouseEventFilter = flags;
		var mode = _MouseEmulationMode;
		if (mode == MouseMode2.X10)
		{
			if (m0.IsRepeat)
				return;
		}
		else
		{
			if (mode < MouseMode2.Normal || mode > MouseMode2.AnyEvent)
				return;
			flags |= m0.ModifierFlags;
		}
		SendMouseEvent(flags, m0.Position.Column, m0.Position.Row);
	}

	/// <summary>
	/// ButtonEvent reports motion only while a button other than the released code is stored;
	/// AnyEvent reports all motion; other modes none. Adding 32 marks motion: held button 0 is sent
	/// as 32, byte 64.
	/// </summary>
	private void ProcessMouseMoveEvent(KeyboardEventArgs.BasicKeyEventArgs e)
	{
		int button = _MouseEventFilter;
		switch (_MouseEmulationMode)
		{
			case MouseMode2.ButtonEvent:
				if (button == ReleasedMouseButton)
					return;
				break;
			case MouseMode2.AnyEvent:
				break;
			default:
				return;
		}
		// Moves within the same cell produce no report.
		if (TextPosition2.AreEqual(e.Position, _LastMouseCoordinates))
			return;
		_LastMouseCoordinates = e.Position;
		SendMouseEvent(button + 32, e.Position.Column, e.Position.Row);
	}

	private void ProcessMouseWheelEvent(KeyboardEventArgs.KeyCodeEventArgs e)
	{
		var coords = e.Position;
		// Wheel button is 64 when KeyCode is positive and 65 when it is zero or negative.
		int button = 64 + (e.KeyCode <= 0 ? 1 : 0);
		var mode = _MouseEmulationMode;
		if (mode < MouseMode2.Normal || mode > MouseMode2.AnyEvent)
			return;
		button |= e.ModifierFlags;
		SendMouseEvent(button, coords.Column, coords.Row);
	}

	/// <summary>
	/// Nothing is sent while Connection is null.
	/// </summary>
	protected void SendBytes(byte[] bytes, Grade grade)
	{
		Connection?.SendTerminalInput(bytes, grade);
	}

	/// <summary>
	/// Adds 32 and caps at 255; column 300 becomes 255.
	/// </summary>
	static byte GetMouseReportingValue(int v)
	{
		int i = v + 32;
		if (i >= 255)
			return 255;
		return (byte)i;
	}

	/// <summary>
	/// Returns false when the formatter has no sequence. A single-character result is sent
	/// unchanged; a longer one gets ESC in front and, with modifiers, the parameter 1 + bits (Shift
	/// 1, Alt 2, Control 4). If the formatter returned "[A", Control yields "\x1B[1;5A"; "[3~"
	/// yields "\x1B[3;5~". The result is sent as UTF-8.
	/// </summary>
	public bool SendKey(PortableKeyCode key, bool shiftPressed, PortableKeyModifiers modifiers)
	{
		var seq = _KeyFormatter.Format(key, _KeypadApplicationMode, _CursorBackwardMode, shiftPressed);
		if (seq != null)
		{
			if (seq.Length > 1)
			{
				seq = seq.Insert(0, "\x001B");
				//Basically, add 1 + bitwise sum of the propeties listed below.
				int Shift = 0b001, Alt = 0b010, Control = 0b100;
				int ModifierSum = 0;
				if (modifiers.HasFlag(PortableKeyModifiers.Control))
					ModifierSum |= Control;
				if (modifiers.HasFlag(PortableKeyModifiers.Alt))
					ModifierSum |= Alt;
				if (modifiers.HasFlag(PortableKeyModifiers.Shift))
					ModifierSum |= Shift;
				if (ModifierSum != 0)
				{
					int nControlComponent = ModifierSum + 1;
					if (seq.Length == 3 && seq[0] == '\x001b' && (seq[1]== 'O' || seq[1] == '['))
						seq = string.Format("\x001b[1;{0}{1}", nControlComponent, seq[2]);
					else
						seq = seq.Insert(seq.Length - 1, ";" + nControlComponent.ToString());
				}
			}
			SendBytes(Encoding.UTF8.GetBytes(seq), Grade.Low);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns the line count after appending and moves the caret to the origin.
	/// </summary>
	public int LoadText(string content)
	{
		ActiveBuffer.AppendText(content);
		var res = ActiveBuffer.Document.LineCount;
		CaretPosition = default(TextPosition2);
		return res;
	}

	public void FinishEdit()
	{
		ActiveBuffer.TrimTrailingBlankLines();
	}

	/// <summary>
	/// Appends an empty line at the end, tags it when a tag is given, writes s into it and puts the
	/// caret after s on that row relative to TopLine; returns the new line's absolute index.
	/// </summary>
	public int AppendLine2(string s, ILineTag xcmd)
	{
		var th = ActiveBuffer;
		int nLine = th.Document.LineCount;
		th.InsertNewLines(nLine, 1);
		if (xcmd != null)
			th.Attributes.SetAnnotationAtLine(nLine, xcmd);
		th.Document.ReplaceLineSubstring(new ZalmeZa.Editor.Coordinates.SourceCoordinates(nLine, 0), 0, s);
		CaretPosition = new TextPosition2(s.Length, nLine - th.TopLine);
		return nLine;
	}

	public LineBlocks GetSegments(int first_line, int maxLines = int.MaxValue)
	{
		var th = ActiveBuffer;
		var count = (int)Math.Min(th.Document.LineCount, (long)first_line + maxLines);
		var lines = new List<LineBlocks.LineBlock>();
		int iBase = first_line;
		var accumulatedLines = new List<string>();
		for(int i=first_line; i <  count; i++)
		{
			var details = th.Attributes.GetRun(i);
			var text = th.Document.GetLine(i);
			accumulatedLines.Add(text);
			if(!details.PendingWrap)
			{
				lines.Add(new LineBlocks.LineBlock(iBase, accumulatedLines.ToArray()));
				accumulatedLines.Clear();
				iBase = i + 1;
			}
		}
		// Lines still wrapping at the cut-off form a last block.
		if (accumulatedLines.Count > 0)
			lines.Add(new LineBlocks.LineBlock(iBase, accumulatedLines.ToArray()));
		return new LineBlocks(lines.ToArray());
	}

	public void ReplaceLine(int line, ILineTag commandText, string text)
	{
		var th = ActiveBuffer;
		if (line < 0 || line >= th.Document.LineCount)
			return;
		// The line's annotation must be the same tag object, since != on interface values compares
		// references; otherwise nothing changes.
		if (th.Attributes.GetRun(line).Annotation != commandText)
			return;
		th.Document.ReplaceLineSubstring(new ZalmeZa.Editor.Coordinates.SourceCoordinates(line, 0),
			th.Document.GetLine(line).Length, text);
		// When the replaced line is the caret's row, the caret moves to the end of the new text.
		var modded = line - th.TopLine;
		if(modded == CaretPosition.Row)
			CaretPosition = new TextPosition2(text.Length, modded);
	}

	public static readonly string ResetSequence = "\x001B[0m";

	/// <summary>
	/// Collects descriptions of one escape sequence; each setter overwrites the previous value of
	/// its kind. Dispose writes one console line, preferring the command text, then the fault with
	/// the warning, then the warning, else "???".
	/// </summary>
	internal class EscapeTrace : IDisposable
	{
		string _PartialString;
		string _LastWrittenString;
		string _RawString;
		string _Source;
		int _SourceOffset;
		PageCache _Owner;
		public EscapeTrace(PageCache owner)
		{
			_Owner = owner;
		}
		public void Dispose()
		{
			if (_LastWrittenString != null)
				_Owner.AddConsoleString("[ESC] " + _LastWrittenString);
			else if (_PartialString != null)
				_Owner.AddConsoleString("[ESC] WARNING: " + _PartialString + " (" + _RawString + " )");
			else if (_RawString != null)
				_Owner.AddConsoleString(_RawString);
			else
				_Owner.AddConsoleString("???");
		}

		internal void SetRawString(string source, int offset)
		{
			_Source = source;
			_SourceOffset = offset;
		}
		internal void WroteCommand(string v)
		{
			_LastWrittenString = v;
		}
		internal void ReportFault(string v)
		{
			_PartialString = v;
		}
		internal void ReportWarning(string v)
		{
			_RawString = v;
		}
	}

	/// <summary>
	/// Values equal DEC private mode numbers, and Normal through AnyEvent form the numeric range
	/// the mouse processors test.
	/// </summary>
	public enum MouseMode2
	{
		None = 0,
		X10 = 9,
		Normal = 1000,
		Highlight = 1001,
		ButtonEvent = 1002,
		AnyEvent = 1003,
	}
}
