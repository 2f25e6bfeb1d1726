/*
 * Holds scanned tokens in a queue with a one-token slot, and filters a raw token stream into a
 * cleaned queue. TokenQueue keeps the last dequeued token in Buffer until it is flushed. This lets
 * Filter and parsers read a token, decide whether to enqueue or drop it, and lets error handlers
 * find it. Filter.Run drains another queue through a stack of states that strips ';' comments and
 * blank lines and splits multi-line bar strings; the stack persists between calls until Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Logos
{
  /* the inheritance seems to be legit, heh */
  #region class TokenQueue : Queue<Token>
  public class TokenQueue : Queue<Token>
  {
    public enum QClass { Code, Brackets, Parentheses /* implicit lambda args */ }

    private static readonly char[] noSpaceSymbols = new char[] { '[', '{', '(', ':', '"', '$', '#', };

    public QClass Class { get; private set; }

    public TokenQueue(QClass c = QClass.Code) { Class = c; }

    public TokenQueue(TokenQueue src)
    {
      Class = src.Class;
      foreach (Token token in src)
        Enqueue(new Token(token));
    }

    /// <summary>
    /// Front and Back go through ElementAt, which throws on an empty queue, so callers check Count
    /// first.
    /// </summary>
    public Token Front { get { return this.ElementAt(0); } }

    public Token Back { get { return this.ElementAt(Count - 1); } }

    public Token Buffer { get; private set; }

    /// <summary>
    /// Buffer becomes null on an empty queue, so a null return marks the end of input.
    /// </summary>
    public Token BufferFront()
    {
      if (Count > 0)
        Buffer = Dequeue();
      else
        Buffer = null;
      return Buffer;
    }

    public Token FlushBuffer()
    {
      Token result = Buffer;
      Buffer = null;
      return result;
    }

    /// <summary>
    /// Separates tokens with one space, except after a newline token or a one-character symbol from
    /// noSpaceSymbols: fd, [, 10, ] gives "fd [10 ]".
    /// </summary>
    public string Code
    {
      get
      {
        Token prev = null;
        string result = String.Empty;
        for (int i = 0; i < Count; i++)
        {
          if (prev != null && prev.Class != Token.TClass.Newline)
            if (prev.Code.Length != 1 || !noSpaceSymbols.Contains(prev.Code[0]))
              result += ' ';
          prev = this.ElementAt(i);
          result += prev.Code;
        }
        return result;
      }
    }

    /// <summary>
    /// Debug text showing the class and the tokens, with newline text left out. It is cut off with
    /// " ..." once past 40 characters.
    /// </summary>
    public override string ToString()
    {
      Token prev = null;
      string result = Class + ":";
      if (Count == 0)
        result += " empty";
      for (int i = 0; i < Count; i++)
      {
        if (prev != null)
          if (prev.Code.Length != 1 || !noSpaceSymbols.Contains(prev.Code[0]))
            result += ' ';
        prev = this.ElementAt(i);
        if (prev.Class != Token.TClass.Newline)
          result += prev.Code;
        if (result.Length > 40)
        {
          result += " ...";
          break;
        }
      }

      return result;
    }
  }
  #endregion

  #region class Filter : TokenQueue
  public class Filter : TokenQueue
  {
    public enum State { Neutral, AfterNewline, Comment, Error }

    public State CurrentState { get { return stateStack.Peek(); } }

    protected Stack<State> stateStack = new Stack<State>();

    public Filter() : base(QClass.Code) { Reset(); }

    /// <summary>
    /// The copy restarts in Neutral whatever state src held.
    /// </summary>
    public Filter(Filter src) : base(src) { stateStack.Clear(); stateStack.Push(State.Neutral); }

    public void Reset()
    {
      stateStack.Clear();
      stateStack.Push(State.Neutral);
      Clear();
    }

    /// <summary>
    /// Returns false once Error is reached or an exception occurs. Any state left on the stack
    /// carries into the next call.
    /// </summary>
    public bool Run(TokenQueue scan)
    {
      Token token;
      while (scan.Count > 0 && stateStack.Peek() != State.Error)
        try
        {
          token = scan.BufferFront();
          switch (stateStack.Peek())
          {
            case State.Neutral:
              switch (token.Class)
              {
                case Token.TClass.Symbol:
                  if (token.Code == ";")
                  {
                    stateStack.Push(State.Comment);
                    scan.FlushBuffer();
                  }
                  else
                    Enqueue(scan.FlushBuffer());
                  break;
                case Token.TClass.BarString:
                  int newLineLength = Environment.NewLine.Length;
                  int line = token.Line;
                  int col = token.Col;
                  int begin;
                  int next = 0;
                  // A bar string containing line breaks is split up: "ab", NewLine, "cd" queues
                  // BarString ab, one BarNewline, then BarString cd on the next line at column 0.
                  if ((begin = token.Code.IndexOf(Environment.NewLine)) < 0)
                  {
                    Enqueue(scan.FlushBuffer());
                    break;
                  }
                  while (begin >= 0)
                  {
                    Enqueue(new Token(token.Code.Substring(next, begin - next),
                      Token.TClass.BarString, line, col));
                    next = begin;
                    col += begin;
                    while (next <= token.Code.Length - newLineLength &&
                      token.Code[next] == Environment.NewLine[0])
                    {
                      Enqueue(new Token(Environment.NewLine, Token.TClass.BarNewline, line, col));
                      next += newLineLength;
                      col = 0;
                      line++;
                    }
                    if (next >= token.Code.Length)
                      break;
                    begin = token.Code.IndexOf(Environment.NewLine, next);
                  }
                  if (next < token.Code.Length)
                    Enqueue(new Token(token.Code.Substring(next, token.Code.Length - next),
                      Token.TClass.BarString, line, col));
                  scan.FlushBuffer();
                  break;
                case Token.TClass.Newline:
                  stateStack.Push(State.AfterNewline);
                  Enqueue(scan.FlushBuffer());
                  break;
                default: Enqueue(scan.FlushBuffer()); break;
              }
              break;
            case State.AfterNewline:
              // AfterNewline stays pushed over blank lines and leading comments. The first real
              // token after them is queued and pops back to Neutral.
              switch (token.Class)
              {
                case Token.TClass.Symbol:
                  if (token.Code == ";")
                  {
                    stateStack.Push(State.Comment);
                    scan.FlushBuffer();
                  }
                  else
                  {
                    Enqueue(scan.FlushBuffer());
                    stateStack.Pop();
                  }
                  break;
                case Token.TClass.Newline:
                  // ignore (flush) empty lines
                  scan.FlushBuffer();
                  break;
                default: // done with the comment
                  Enqueue(scan.FlushBuffer());
                  stateStack.Pop();
                  break;
              }
              break;
            case State.Comment:
              switch (token.Class)
              {
                case Token.TClass.String: // end of single line comment backdoor
                  scan.FlushBuffer();
                  stateStack.Pop();
                  break;
                // A whole-line comment's newline is dropped, because that line's Newline was
                // already queued; a comment after code keeps its newline.
                case Token.TClass.Newline: // ignore (flush) comment lines
                  stateStack.Pop();
                  if (stateStack.Peek() == State.AfterNewline)
                    scan.FlushBuffer();
                  else
                    Enqueue(scan.FlushBuffer()); // it's first after requested symbol
                  break;
                // Any other token inside a comment is marked FilterStoped and queued so the error
                // stays visible. The Error state then ends the loop.
                default:
                  scan.Buffer.Error = ScannerMessages.FilterStoped;
                  Enqueue(scan.FlushBuffer());
                  stateStack.Push(State.Error);
                  break;
              }
              break;
            default:
              stateStack.Push(State.Error);
              break;
          }
        }
        catch // what can go wrong?
        {
          // The error goes on the buffered token, or on the first queued token if nothing is
          // buffered.
          if (scan.Buffer == null)
          { // overflow?
            if (Count > 0)
              this.Peek().Error = ScannerMessages.FilterStoped;
          }
          else
          {
            if (scan.Buffer.IsCorrect)
              scan.Buffer.Error = ScannerMessages.FilterStoped;
            Enqueue(scan.FlushBuffer());
          }
          return false;
        }
      if (stateStack.Peek() != State.Error) // be a filter
        return true;
      return false;
    }
  }
  #endregion
}
