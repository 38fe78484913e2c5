using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using System.Text.RegularExpressions;


namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    enum EntityType
    {
        Symbol,
        Number
    }

    class Entity
    {
        public static readonly Entity EmptyNumEntity = new Entity(EntityType.Number, null);

        public Entity(EntityType type)
        {
            Type = type;
            Value = null;
        }

        public Entity(EntityType type, object value)
        {
            Type = type;
            Value = value;
        }

        public EntityType Type { get; set; }

        public object? Value { get; set; }

        public static Entity NewNum(int value) => new Entity(EntityType.Number, value);

        public static Entity NewSymbol(char value) => new Entity(EntityType.Symbol, value);

        // determines if the entity matches another entity
        // if the entity value is null a wildcard is assumed
        public bool Matches(Entity other)
        {
            // type must match
            if (Type != other.Type)
            {
                return false;
            }

            // symbol is assumed to be a single character
            if (Type == EntityType.Symbol)
            {
                return (char)Value == (char)other.Value;
            }

            // number may need to match exactly or be null
            else
            {
                return (Value == null) || (other.Value == null) || ((int)Value == (int)other.Value);
            }
        }

        public override string ToString()
        {
            if (Value == null)
            {
                return "";
            }

            if (Type == EntityType.Symbol)
            {
                return ((char)Value).ToString();
            }
            else
            {
                return Value.ToString()!;
            }
        }
    }

    #region Input Processing
    enum CsiResult
    {
        Success,    // successful match
        Incomplete, // end of sequence but no match
        Invalid     // invalid sequence
    }

    class CsiCommand
    {
        public Entity Command { get; set; }

        // the parameters
        public List<Entity> Parameters { get; set; } = new List<Entity>();

        public List<Entity> IntermediateBytes { get; set; } = new List<Entity>();

        public int GetParamNum(int index)
        {
            if (index >= Parameters.Count)
            {
                throw new IndexOutOfRangeException();
            }

            return (int)Parameters[index].Value;
        }

        public char GetParamSymbol(int index)
        {
            if (index >= Parameters.Count)
            {
                throw new IndexOutOfRangeException();
            }

            return (char)Parameters[index].Value;
        }


        #region Constructors
        public static CsiCommand Construct(char cmd)
        {   /* e.g. ESC[A for cursor up, ESC[B for cursor down, ESC[C for cursor right, ESC[D for cursor left */
            return new CsiCommand()
            { Command = new Entity(EntityType.Symbol, cmd) };
        }

        public static CsiCommand Construct(char cmd, Entity e1)
        {   /* e.g. ESC[1;5D for cursor left by 1 char, ESC[1;5C for cursor right by 1 char */
            return new CsiCommand()
            { Command = new Entity(EntityType.Symbol, cmd), Parameters = new List<Entity> { e1 } };
        }

        public static CsiCommand Construct(char cmd, Entity e1, Entity e2)
        {   /* e.g. ESC[1;5D for cursor left by 1 char, ESC[1;5C for cursor right by 1 char  */
            return new CsiCommand()
            { Command = new Entity(EntityType.Symbol, cmd), Parameters = new List<Entity> { e1, e2 } };
        }

        public static CsiCommand Construct(char cmd, Entity e1, Entity e2, Entity e3)
        {   /* e.g. ESC[1;1;R for cursor position report */
            return new CsiCommand()
            { Command = new Entity(EntityType.Symbol, cmd), Parameters = new List<Entity> { e1, e2, e3 } };
        }
        #endregion Constructors

        #region Special Patterns
        public static CsiCommand CursorPosPattern = CsiCommand.Construct(
                'R',
                Entity.EmptyNumEntity,
                Entity.EmptyNumEntity
            );

        public static CsiCommand CursorLeftPattern = CsiCommand.Construct(
                'D',
                Entity.EmptyNumEntity
            );

        public static CsiCommand CursorRightPattern = CsiCommand.Construct(
                'C',
                Entity.EmptyNumEntity
            );

        public static CsiCommand CursorDelPattern = CsiCommand.Construct(
                '~',
                Entity.NewNum(3)
            );

        public static CsiCommand CursorHomePattern = CsiCommand.Construct(
                'H',
                Entity.NewNum(0)
            );

        public static CsiCommand CursorEndPattern = CsiCommand.Construct(
                'F',
                Entity.NewNum(0)
            );

        public static CsiCommand CtrlLeftPattern = CsiCommand.Construct(
                'D',
                Entity.NewNum(1),
                Entity.NewNum(5)
            );

        public static CsiCommand CtrlRightPattern = CsiCommand.Construct(
                'C',
                Entity.NewNum(1),
                Entity.NewNum(5)
            );

        public static CsiCommand CursorUpPattern = CsiCommand.Construct(
                'A',
                Entity.NewNum(0)
            );

        public static CsiCommand CursorDownPattern = CsiCommand.Construct(
                'B',
                Entity.NewNum(0)
            );

        public static CsiCommand ClearWholeLine = CsiCommand.Construct(
                'K',
                Entity.NewNum(2)
            );
        #endregion

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // CSI
            sb.Append(VT100.CSI_PREFIX);

            // parameters
            bool prevWasNum = false;    // to keep track of number ordering
            foreach (var p in Parameters)
            {
                if ((p.Type == EntityType.Number) && prevWasNum)
                {
                    sb.Append(';');
                }
                sb.Append(p.ToString());
                prevWasNum = p.Type == EntityType.Number;
            }

            foreach (var b in IntermediateBytes)
            {
                sb.Append(b.ToString());
            }

            sb.Append(Command.ToString());

            return sb.ToString();
        }

        public bool Matches(CsiCommand other)
        {
            // check if the command matches
            if ((Command == null) || (other.Command == null))
            {
                return false;
            }

            if (!Command.Matches(other.Command))
            {
                return false;
            }

            // check if the parameter count matches
            if (Parameters.Count != other.Parameters.Count)
            {
                return false;
            }

            // check if the parameters match
            for (int i = 0; i < Parameters.Count; i++)
            {
                if (!Parameters[i].Matches(other.Parameters[i]))
                {
                    return false;
                }
            }

            // check intermediate byte count
            if (IntermediateBytes.Count != other.IntermediateBytes.Count)
            {
                return false;
            }

            // check if the intermediate bytes match
            for (int i = 0; i < IntermediateBytes.Count; i++)
            {
                if (!IntermediateBytes[i].Matches(other.IntermediateBytes[i]))
                {
                    return false;
                }
            }

            // if we got here, the command matches
            return true;
        }
    }

    static class CsiParser
    {
        public static (CsiResult result, CsiCommand? command) Parse(string sequence)
        {
            // check for empty sequence
            if (string.IsNullOrEmpty(sequence))
            {
                return (CsiResult.Incomplete, null);
            }

            // validate the first characters
            if (sequence.Length == 1)
            {
                if (sequence[0] == VT100.ESC_CHR)
                {
                    return (CsiResult.Incomplete, null);
                }
                else
                {
                    return (CsiResult.Invalid, null);
                }
            }

            if (sequence.Length == 2)
            {
                if ((sequence[0] == VT100.ESC_CHR) && (sequence[1] == '['))
                {
                    return (CsiResult.Incomplete, null);
                }
                else
                {
                    return (CsiResult.Invalid, null);
                }
            }

            // at this point we have at least 3 characters

            // check if the last character is a final character
            if (!IsCommandChar(sequence[sequence.Length - 1]))
            {
                return (CsiResult.Incomplete, null);
            }

            string terminalRegex = @"^\x1B\[(?<params>[0-9:;<=>?]*)?(?<intermediates>[ !""#$%&'()*+,-.\/]*)?(?<final>[A-Za-z@\[\]\\^_`{|}~])$";
            var match = Regex.Match(sequence, terminalRegex);

            // check if the regex match failed
            if (!match.Success)
            {
                return (CsiResult.Invalid, null);
            }

            // get the parameters and convert them to numbers where possible
            CsiCommand command = new CsiCommand();
            
            var parameters = match.Groups["params"];
            if (parameters.Success)
            {
                // convert the string to a list of numbers
                int num = 0;
                string strParams = parameters.Value;
                for (int i = 0; i < strParams.Length; i++)
                {
                    char c = strParams[i];

                    if (c == ';')
                    {
                        // push the number onto the parameter list
                        command.Parameters.Add(new Entity(EntityType.Number, num));
                        num = 0;
                    }
                    else if (char.IsDigit(c))
                    {
                        // append the digit to the number
                        num = num * 10 + (c - '0');
                    }
                    else
                    {
                        // push the symbol onto the parameter list
                        command.Parameters.Add(new Entity(EntityType.Symbol, c));
                    }
                }
                // add the last number to the parameter list if it's not zero or the list is empty
                if ((num != 0) || (command.Parameters.Count == 0))
                {
                    command.Parameters.Add(new Entity(EntityType.Number, num));
                }
            }

            var intermediates = match.Groups["intermediates"];
            if (intermediates.Success)
            {
                string strIntermediates = intermediates.Value;
                for (int i = 0; i < strIntermediates.Length; i++)
                {
                    char c = strIntermediates[i];
                    command.IntermediateBytes.Add(new Entity(EntityType.Symbol, c));
                }
            }

            command.Command = new Entity(EntityType.Symbol, match.Groups["final"].Value[0]);

            return (CsiResult.Success, command);
        }


        public static bool IsParameterChar(char c) => c >= 0x30 && c <= 0x3F;

        public static bool IsIntermediateChar(char c) => c >= 0x20 && c <= 0x2F;

        public static bool IsCommandChar(char c) => c >= 0x40 && c <= 0x7E;
    }

    #endregion Input Processing
}
