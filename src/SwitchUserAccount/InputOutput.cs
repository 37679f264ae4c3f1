using System;

namespace SwitchUserAccount
{
    public class InputOutput
    {
        public InputOutput()
        {
            m_lastLineWasEmpty = true;
        }

        protected virtual void WriteSingleLine(string line)
        {
            Console.WriteLine("{0}", line);
            // Tracks whether the last written line was blank so that OptionallyWriteLine never
            // produces two blank lines in a row.
            m_lastLineWasEmpty = line.Trim().Length == 0;
        }

        public virtual void OptionallyWriteLine()
        {
            if (!m_lastLineWasEmpty)
                WriteSingleLine("");
        }

        /// <summary>
        /// Just write to the console.
        /// Similar syntax as in Console.Writeline but it allows the
        /// format-argument to contain newlines.
        /// </summary>
        /// <param name="format">A formatted string.</param>
        /// <param name="args">Values used for the formatted string.</param>
        public void WriteLine(string format, params object[] args)
        {
            // Without args the format is printed as is, so braces in it need no escaping.
            string formatted = args == null || args.Length == 0
                    ? format : string.Format(format, args);
            if (formatted == null)
                formatted = "";
            foreach (string line in formatted.Split(
                    new string[] { Environment.NewLine },
                    StringSplitOptions.None))
            {
                WriteSingleLine(line);
            }
        }

        protected virtual bool QuestionYesNo(string step, string[] lines, bool force)
        {   // Display the lines of the question and ask for [Y]es or [n]o.

            // An empty step would still be written here before the loop replaces a null step, so
            // step must not be null at this point.
            if (!m_lastLineWasEmpty)
                WriteSingleLine("");

            // Overwrite the previous steps menu, otherwise it would remain under
            // the menu and when refreshing the view with keypresses (arrow keys),
            // they would show up. I think this is only an artifact of the
            // compatibility layer. Native code might be better.
            Console.Write("\r" + "Step " + step + "\r"
                    + (new string(' ', step.Length + 5)) + "\r");

            char answer;
            // Ctrl+C is cancelled while waiting for the answer so it does not end the process; a
            // Ctrl+C keypress is then read as "no".
            ConsoleCancelEventHandler evCancelKp = (sender, e) => e.Cancel = true;
            Console.CancelKeyPress += evCancelKp;
            try
            {
                for (; ; )
                {
                    if (step == null)
                        step = "";
                    // Every line except the last is written on its own; the last one is written on
                    // the prompt line, so lines must hold at least one element.
                    for (int i = 0; i < lines.Length - 1; ++i)
                        WriteSingleLine(lines[i]);
                    string question = "  [Y]es or [n]o? ";
                    Console.Write("{0}{1}", lines[lines.Length - 1], question);
                    // With force the answer is always yes and no key is read.
                    if (force)
                        answer = 'y';
                    else
                    {
                        try
                        {
                            ConsoleKeyInfo key = Console.ReadKey(true);
                            answer = key.KeyChar;
                            if (key.Key == ConsoleKey.C
                                    && key.Modifiers == ConsoleModifiers.Control)
                            {
                                answer = 'n';
                            }
                        }
                        catch
                        {   // Input is not possible e.g. when SUA is started through
                            // a remote managemement tool that doesn't redirect the
                            // console's output and input.
                            answer = 'n';
                        }
                        // EOF: CTRL + D - Ctrl + Z
                        if (answer < ' ')
                            answer = ' ';
                    }
                    Console.WriteLine("{0}", answer);
                    WriteSingleLine("");
                    answer = Char.ToLower(answer);
                    switch (answer)
                    {
                        case 'n':
                        case 'y':
                            goto exit_for;
                        default:
                            Console.WriteLine("Please, answer \"Yes\" by "
                                    + "pressing the y-key or \"No\" by pressing "
                                    + "the n-key.");
                            break;
                    }
                }
            exit_for: ;
            }
            finally
            {
                // The handler is removed in finally so Ctrl+C works normally again even if writing
                // or reading throws.
                Console.CancelKeyPress -= evCancelKp;
            }

            // Only 'n' and 'y' can leave the loop, so anything other than 'n' here means yes.
            if (answer == 'n')
                return false;
            return true;
        }

        public bool QuestionYesNo(string step, string question, bool force)
        {
            string[] separator = new string[] { Environment.NewLine };
            // Splits only on Environment.NewLine; a lone "\n" stays inside one line.
            string[] toBeWritten = question.Split(separator,
                    StringSplitOptions.None);
            return QuestionYesNo(step, toBeWritten, force);
        }

        bool m_lastLineWasEmpty;
    }
}
