using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Globalization;

namespace Cydato.Forms
{
        /// <summary>
        /// Holds the cursor, the current style and the style stacks between calls, so one instance
        /// should render one string at a time.
        /// </summary>
        public class TaggedTextRenderer
        {
                #region "Fields"
                private Font font;
                private Color color;

                private Font baseFont;
                private Color baseColor;

                //cursorpos is where the next string is drawn (next Draw command) at, it's changed at various
                //times such as at a new line (y is incremented by the maximum font height of the previous line
                //and x is set to the starting left margin of the rectangle) or when a string is drawn
                //(it's moved over by an x amount equal to the width of the string). (0,0 is top left)
                private Point cursorPos = Point.Empty;

                //left margin is the x position that a new line is set to (set to x position of target rectangle)
                private int leftMargin;

                //used for measurestring
                private static TextFormatFlags measureflags = TextFormatFlags.NoPadding;
                /// <summary>
                /// An effectively unbounded size, so TextRenderer never wraps. Line breaks come
                /// only from newlines and tags.
                /// </summary>
                private static Size proposedSize = new Size(int.MaxValue, int.MaxValue);

                private Stack<Font> fontStack = new Stack<Font>();
                private Stack<Color> colorStack = new Stack<Color>();
                #endregion
                #region "Properties"
                public Font BoldFont { get; set; }
                public Color BoldColor { get; set; }
                public Font ItalicFont { get; set; }
                public Color ItalicColor { get; set; }
                #endregion

                #region "Constructors"
                public TaggedTextRenderer(Font f, Color c)
                {
                        this.baseFont = f;
                        this.baseColor = c;

                        // New Font objects are derived from the base font. The bold and italic
                        // properties can be replaced afterwards.
                        this.BoldFont = new Font(f, FontStyle.Bold);
                        this.BoldColor = c;
                        this.ItalicFont = new Font(f, FontStyle.Italic);
                        this.ItalicColor = c;
                }
                #endregion

                #region "Methods"
                public Size DrawText(Graphics g, string text, Point p)
                {
                        // Styles and stacks are cleared so tags left open by a previous call do
                        // not carry over.
                        ResetStyles();
                        this.cursorPos = p;
                        this.leftMargin = p.X;

                        return ProcessText(g, text, false);
                }
                public Size MeasureText(Graphics g, string text)
                {
                        ResetStyles();
                        // Measuring uses the cursor's current X as the margin for new lines. The
                        // cursor is last set by DrawText, or is Point.Empty before any drawing.
                        this.leftMargin = this.cursorPos.X;

                        return ProcessText(g, text, true);
                }

                /// <summary>
                /// Gives the tallest height of the three fonts, which can serve as a line height
                /// for any styled line.
                /// </summary>
                public int GetTallestFontHeight()
                {
                        int height = baseFont.Height;
                        height = Math.Max(height, BoldFont.Height);
                        height = Math.Max(height, ItalicFont.Height);
                        return height;
                }

                /// <summary>
                /// Processes a string, and returns end position or drawing bounds depending on
                /// whether <paramref name="measureOnly"/> is true.
                /// </summary>
                /// <param name="g">The graphics object to draw on</param>
                /// <param name="text">The text to draw</param>
                /// <param name="measureOnly">If true, text will not be drawn, and cursorPos will not be modified</param>
                /// <returns>If <paramref name="measureOnly"/> is false, then end position of cursor otherwise size of measured block</returns>
                protected Size ProcessText(Graphics g, string text, bool measureOnly)
                {
                        // Kept so the returned size is relative to where processing began, not to
                        // the target's origin.
                        Point startPos = this.cursorPos;
                        int minWidth = 0;

                        int lastTag = 0;
                        int pos = 0;
                        int len = text.Length;
                        int maxHeight = 0; //max height of a single execution

                        while (lastTag != -1)
                        {
                                int nextTag = text.IndexOf('<', lastTag);
                                // If a tag sits right at lastTag, there is no text before it, so
                                // only the tag is handled.
                                if (nextTag != lastTag)
                                {
                                        // process string before next tag
                                        int tagLoc = nextTag == -1 ? len : nextTag;
                                        // The count limits the newline search to text before the
                                        // next tag, so a newline after a tag is found in a later
                                        // pass with the style that tag sets.
                                        int nextNewline = text.IndexOf('\n', lastTag, tagLoc - lastTag);
                                        do
                                        {
                                                // there may be more than one newline
                                                int tmpEnd = nextNewline == -1 ? tagLoc : nextNewline;

                                                // process already seen as well as new string
                                                string seen = text.Substring(lastTag, tmpEnd - lastTag) ;
                                                // Measurement uses the current tag font, so each run
                                                // is sized with the font it is drawn in.
                                                var stringDims = TextRenderer.MeasureText(g, seen, this.font, TaggedTextRenderer.proposedSize, TaggedTextRenderer.measureflags);
                                                // An empty run ending at a newline still takes one line of the current font.
                                                if (seen.Length == 0 && nextNewline != -1)
                                                        stringDims.Height = this.font.Height;

                                                // measure height for potential cursor movement
                                                if (stringDims.Height > maxHeight)
                                                        maxHeight = stringDims.Height;

                                                if (!measureOnly)
                                                        TextRenderer.DrawText(g, seen, this.font, this.cursorPos, this.color);

                                                // This runs in measure mode too, because the width
                                                // and height come from the cursor's movement. The
                                                // cursor is put back at the end.
                                                cursorPos.X += stringDims.Width; // move cursor by string width
                                                if (cursorPos.X > minWidth)
                                                        minWidth = cursorPos.X;

                                                if (nextNewline == -1)
                                                        break;
                                                else
                                                {
                                                        // set cursor for new line
                                                        this.cursorPos.X = this.leftMargin;
                                                        // A line advances by the tallest run on it.
                                                        // maxHeight is reset so the next line starts its own
                                                        // maximum.
                                                        this.cursorPos.Y += maxHeight;
                                                        maxHeight = 0;
                                                        // Skip past the newline character itself so it is
                                                        // never measured or drawn.
                                                        lastTag = nextNewline + 1;
                                                        nextNewline = text.IndexOf('\n', lastTag, tagLoc - lastTag);
                                                }
                                        } while (true);
                                }

                                // process found tag
                                lastTag = ProcessTag(text, nextTag);
                        }

                        // Width is the rightmost cursor X reached minus the starting X. Height
                        // runs from the start to the current line's top plus that line's tallest
                        // text, so one line of 14px text gives 14.
                        Size s = new Size(minWidth - startPos.X, cursorPos.Y + maxHeight - startPos.Y);
                        // Measuring must leave the cursor where it was so a later DrawText or
                        // MeasureText starts from the same place.
                        if (measureOnly)
                                this.cursorPos = startPos;
                        return s;
                }

                /// <summary>
                /// Processes a tag
                /// </summary>
                /// <param name="text">The string of text being interpreted</param>
                /// <param name="nextTag">The string position where the tag occurs</param>
                /// <returns>The string position following the tag, or -1 if there is none</returns>
                private int ProcessTag(string text, int nextTag)
                {
                        // No tag is left, so -1 is passed back to end processing.
                        if (nextTag == -1)
                        {
                                return nextTag;
                        }
                        // A tag with no closing '>' takes the rest of the string as its name. Any
                        // text after it is then never drawn.
                        int closeTag = text.IndexOf('>', nextTag + 1);
                        string tag;
                        if (closeTag == -1)
                        {
                                tag = text.Substring(nextTag + 1);
                        }
                        else
                        {
                                tag = text.Substring(nextTag + 1, closeTag - nextTag - 1);
                        }

                        // Tag names match exactly and are case-sensitive. An unknown tag is
                        // skipped and draws nothing.
                        if (tag == "B")
                        {
                                this.fontStack.Push(this.font);
                                this.colorStack.Push(this.color);
                                this.color = this.BoldColor;
                                this.font = this.BoldFont;
                        }
                        else if (tag == "/B")
                        {
                                // Each stack is checked for emptiness so an unmatched closing tag
                                // leaves the style as it is rather than throwing.
                                if (this.colorStack.Count > 0)
                                        this.color = this.colorStack.Pop();
                                if (this.fontStack.Count > 0)
                                        this.font = this.fontStack.Pop();
                        }

                        #region "Italics"
                        else if (tag == "I")
                        {
                                this.fontStack.Push(this.font);
                                this.colorStack.Push(this.color);
                                this.color = this.ItalicColor;
                                this.font = this.ItalicFont;
                        }
                        else if (tag == "/I")
                        {
                                if (this.colorStack.Count > 0)
                                        this.color = this.colorStack.Pop();
                                if (this.fontStack.Count > 0)
                                        this.font = this.fontStack.Pop();
                        }
                        #endregion

                        #region "Specific Colors"
                        else if (tag.StartsWith("Color "))
                        {
                                this.colorStack.Push(this.color);
                                string hex = tag.Substring(6);
                                // The hex value is read as a full ARGB integer. Six digits such as
                                // FF0000 give 0x00FF0000, with an alpha byte of zero. A value that
                                // is not hex makes int.Parse throw FormatException.
                                this.color = Color.FromArgb(int.Parse(hex, NumberStyles.HexNumber));
                        }
                        else if (tag.StartsWith("/Color") && this.colorStack.Count > 0)
                        {
                                this.color = this.colorStack.Pop();
                        }
                        #endregion

                        #region "Other"
                        else if (tag == "HS")
                        { //new line plus 4 pixels of extra vertical space
                                // HS starts a new line only 4 pixels lower. It does not add the
                                // current line's height, so it relies on a newline having already
                                // moved past the text.
                                this.cursorPos.X = this.leftMargin;
                                this.cursorPos.Y += 4;
                        }
                        #endregion

                        // Returning -1 ends the ProcessText loop.
                        if (closeTag != -1)
                                return closeTag + 1;
                        else
                                return -1;
                }

                private void ResetStyles()
                {
                        this.font = this.baseFont;
                        this.color = this.baseColor;
                        this.colorStack.Clear();
                        this.fontStack.Clear();
                }
                #endregion

                /// <summary>
                /// Wraps a string into multple lines, ignoring tags
                /// </summary>
                /// <param name="s">The input string</param>
                /// <param name="w">The maximum number of characters per line</param>
                /// <returns>A properly formatted string with line breaks as appropiate</returns>
                public static string WrapString(string s, int w)
                {
                        // only breakable chars are space string end and tags
                        char[] breakable = new char[] { ' ', '\n', '<' };

                        // measure length of current line (including tags), add nonexcessive spaces to remove
                        int current = 0;
                        // position of current breakable char
                        int head = 0;
                        // start of current string
                        int start = 0;

                        // Sized to the input length. Breaks mostly replace spaces, so the output
                        // is usually close to the input length.
                        StringBuilder outString = new StringBuilder(s.Length); // better to over-allocate

                        while (true)
                        {
                                // Lines break only at spaces and newlines. Tags are copied whole
                                // and are never split.
                                int next = s.IndexOfAny(breakable, head);

                                // if we're done, then we didn't exceed max length.
                                // if max length was exceeded, we would have inserted a tag.
                                if (next == -1)
                                {
                                        // The remaining tail fits on the current line, so it is
                                        // appended unchanged.
                                        if (current + (s.Length - head) < w)
                                        {
                                                outString.Append(s.Substring(start, s.Length - start));
                                        }
                                        else
                                        {
                                                if (start != head)
                                                        outString.Append(s.Substring(start, head - 1 - start) + "\n");
                                                else
                                                        outString.Append("\n");
                                                outString.Append(s.Substring(head, s.Length - head));
                                        }
                                        break;
                                }

                                char c = s[next];
                                switch (c)
                                {
                                        case '\n':
                                                // record string and prep for next line
                                                outString.Append(s.Substring(start, next + 1 - start));
                                                current = 0;
                                                head = next + 1;
                                                start = head;
                                                break;
                                        case '<':
                                                // break at last space (logically consume space)
                                                // if no space found (different than nonspace at head) add new line
                                                if (current + (next - head) >= w)
                                                {
                                                        // need to record entire previous line
                                                        if (start != head)
                                                                outString.Append(s.Substring(start, head - 1 - start) + "\n");
                                                        else
                                                                outString.Append("\n");
                                                        start = head;
                                                        head = next;
                                                        // no newline adding required, just start new line
                                                        current = head - start;
                                                }
                                                // don't break at tag, skip past (record whole tag)
                                                int tagEnd = s.IndexOf('>', next);
                                                // If the tag is unclosed, the whole rest of the
                                                // string is copied as the tag.
                                                if (tagEnd == -1)
                                                        tagEnd = s.Length - 1;
                                                outString.Append(s.Substring(start, tagEnd + 1 - start));
                                                // Only the text before the tag counts toward the
                                                // line length. The tag characters themselves add
                                                // nothing.
                                                current += next - head;
                                                // seek finding next breakable after tag
                                                head = tagEnd + 1;
                                                start = head;
                                                break;
                                        case ' ':
                                                // Example with w = 10: after "hello " current is 6.
                                                // "abc " makes 6 + 3 = 9 < 10, so it stays on the
                                                // line. "abcd" makes 10, which forces a break.
                                                if (current + (next - head) < w)
                                                {
                                                        // don't break at space, push head
                                                        current += next + 1 - head;
                                                        head = next + 1;
                                                }
                                                else
                                                {
                                                        // record line in full and move on
                                                        if (start != head)
                                                                outString.Append(s.Substring(start, head - 1 - start) + "\n");
                                                        else
                                                                outString.Append("\n");
                                                        start = head;
                                                        head = next + 1;
                                                        // don't have to add new line here, just start new
                                                        current = head - start;
                                                }
                                                break;
                                }
                        }

                        return outString.ToString();
                }
        }
}
