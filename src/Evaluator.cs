/*
 * Evaluates expressions built from numbers, menu variables, ini entries, localized text and
 * caller-supplied variables, either straight to a double or compiled into a tree of Node objects
 * that can be evaluated again later. Both paths first run ParseParentheses, which replaces each
 * parenthesised group with its result: number text when evaluating, or a "{{n" reference into the
 * shared nodes list when building, where a named group becomes a function node. The flat text that
 * remains is split by operator level, loosest first, by EvaluateOperators or by BuildNode and
 * BuildOperatorNode, and both treat a '-' used as a sign the same way. All parse state and the
 * Variables and Context read during evaluation are static fields, so a parse must finish before
 * another starts, and Variables must be set before a tree that reads it is evaluated.
 */
using System;
using System.Collections.Generic;
using System.Text;

using n;
using UnityEngine;

public partial class Evaluator
{
    /// <summary>
    /// What a compiled node is: a constant (which may be folded), a leaf, an ini entry, an operator, a function.
    /// </summary>
    public enum NodeKind
    {
        /// <summary>
        /// The only kind BuildOperatorNode folds into a constant; a bare Node, NumberNode,
        /// StringNode, ColorNode and ObjectNode all report it.
        /// </summary>
        Value,
        /// <summary>
        /// Reported by LeafNode subclasses other than EntryNode, so a variable, random or localized
        /// leaf keeps its node and is read on every evaluation.
        /// </summary>
        Leaf,
        Entry,
        Binary,
        Function,
    }

    /// <summary>
    /// The operators, lowest precedence first; each value is the operator's index in operatorTokens.
    /// </summary>
    enum Operator
    {
        Concatenate = 0,
        And = 1,
        Or = 2,
        Xor = 3,
        NotEqual = 4,
        Equal = 5,
        GreaterOrEqual = 6,
        LessOrEqual = 7,
        GreaterThan = 8,
        LessThan = 9,
        /// <summary>
        /// BuildOperatorNode builds an AddNode for this level through the default case of its
        /// switch.
        /// </summary>
        Add2 = 10,
        /// <summary>
        /// EvaluateOperators and BuildOperatorNode test for this level by its number 11, where a
        /// '-' may turn out to be a sign rather than an operator.
        /// </summary>
        Subtract = 11,
        Multiply = 12,
        Divide = 13,
        Power = 14,
    }

    /// <summary>
    /// Shared by every evaluation and by compiled trees at evaluation time; EvaluateWithVariables
    /// clears it on the way out. While it is null, EvaluateLeaf treats every leaf as a number literal.
    /// </summary>
    public static Dictionary<string, double> Variables;
    /// <summary>
    /// Read for '{' keys during evaluation and tree building; Evaluate, Compile and EvaluateWith
    /// set it, falling back to GameUtils.Config, and nothing here resets it.
    /// </summary>
    public static IniFile Context;
    /// <summary>
    /// The text given to the outermost Evaluate or Compile, quoted in warnings; nested
    /// ParseParentheses calls leave it unchanged.
    /// </summary>
    static string source;
    /// <summary>
    /// True only while Compile runs ParseParentheses; it switches that method from splicing number
    /// text to appending nodes and splicing "{{n" references.
    /// </summary>
    static bool buildTree;
    /// <summary>
    /// Each evaluating ParseParentheses call writes its result here; the outermost call finishes
    /// last, so afterwards Evaluate returns the whole expression's value.
    /// </summary>
    static double lastValue;

    /// <summary>
    /// Sets the shared Variables and Context before evaluating; the Context stays set after this returns.
    /// </summary>
    public static double EvaluateWithVariables(string expression, Dictionary<string, double> variables, IniFile context = null)
    {
        Evaluator.Variables = variables;
        Evaluator.Context = ((context != null) ? context : GameUtils.Config);
        double result = Evaluator.Evaluate(expression, null);
        // Only Variables is cleared here; Context keeps whatever Evaluate set it to.
        Evaluator.Variables = null;
        return result;
    }

    /// <summary>
    /// Tries the cheap paths first, a plain number and then a menu variable, before the full parse;
    /// an empty string gives 0 without touching Context.
    /// </summary>
    public static double Evaluate(string expression, IniFile context = null)
    {
        if (expression.Length == 0)
        {
            return 0.0;
        }
        Evaluator.Context = ((context != null) ? context : GameUtils.Config);
        if (!MathHelper.TryParseDouble(expression, out Evaluator.lastValue))
        {
            // The text is looked up exactly as given, whereas Compile lowercases it before its
            // lookups.
            ValueItem item = CMenu.FindVariable(expression, false);
            if (item != null)
            {
                Evaluator.lastValue = item.Amount;
            }
            else
            {
                Evaluator.source = expression;
                // The returned text is not needed; the value comes back through lastValue.
                Evaluator.ParseParentheses(expression);
            }
        }
        return Evaluator.lastValue;
    }

    /// <summary>
    /// Replaces each top-level parenthesised group, left to right, with what it becomes, then hands
    /// the flat text to EvaluateOperators or, in tree mode, to BuildNode. A group preceded by a
    /// name, taken as the text between the last operator token before the '(' and the '(' itself,
    /// is a function call; other groups are parsed recursively. Returns the number text or "{{n"
    /// reference that stands for the whole input.
    /// </summary>
    static string ParseParentheses(string expression)
    {
        int open = expression.IndexOf('(', 0);
        // Text starting with '@' keeps its parentheses, because BuildNode turns it into a string
        // node as it stands.
        if (open >= 0 && expression[0] != '@')
        {
            int position = 0;
            StringBuilder builder = new StringBuilder();
            for (; ; )
            {
                if (open - position > 0)
                {
                    // Text before the group, any function name included, is copied now; the name
                    // is cut off again once the group closes.
                    builder.Append(expression.Substring(position, open - position));
                }
                position = open + 1;
                int start = open + 1;
                // Counts nested '(' so only the matching ')' ends the group: in (a*(b+c)) the
                // first ')' just lowers depth back to 0.
                int depth = 0;
                for (; ; )
                {
                    // position moves past each character as it is read, so position - 1 is always
                    // the character just checked.
                    if (expression[position++] == '(')
                    {
                        depth++;
                    }
                    else if (expression[position - 1] == ')')
                    {
                        if (depth > 0)
                        {
                            depth--;
                        }
                        else
                        {
                            string name = string.Empty;
                            int tokenLength;
                            // Searches backwards from just before the '(' for any operator token;
                            // a negative result is clamped to index 0.
                            int tokenIndex = Mathf.Max(0, GameUtils.FindLastOf(expression, Evaluator.operatorTokens, start - 1, out tokenLength));
                            int nameLength = start - 1 - (tokenIndex + tokenLength);
                            name = expression.Substring(tokenIndex + tokenLength, nameLength).Trim();
                            // The untrimmed name length is taken off the builder, whose last
                            // characters are exactly that name copied from before the '('.
                            builder.Length -= nameLength;
                            string inner = expression.Substring(start, position - 1 - start);
                            if (name.Length > 0)
                            {
                                if (Evaluator.buildTree)
                                {
                                    // Arguments are split on the commas outside any nested call.
                                    List<string> split = new List<string>();
                                    for (int c = 0, nesting = 0, from = 0; c <= inner.Length; c++)
                                    {
                                        if (c == inner.Length || (inner[c] == ',' && nesting == 0))
                                        {
                                            // c runs one past the end of the text so the final
                                            // argument is added as well.
                                            split.Add(inner.Substring(from, c - from));
                                            from = c + 1;
                                        }
                                        else if (inner[c] == '(' || inner[c] == ')')
                                        {
                                            // Tracking nesting keeps the commas of inner calls
                                            // inside their argument, so max(min(a,b),c) splits
                                            // into min(a,b) and c.
                                            nesting += (inner[c] == '(') ? 1 : -1;
                                        }
                                    }
                                    string[] arguments = split.ToArray();
                                    Evaluator.FunctionNode function = null;
                                    // Names match case-insensitively against nine known functions;
                                    // any other name leaves function null.
                                    string lowerName = name.ToLowerInvariant();
                                    if (lowerName != null)
                                    {
                                        if (!(lowerName == "min"))
                                        {
                                            if (!(lowerName == "max"))
                                            {
                                                if (!(lowerName == "lerp"))
                                                {
                                                    if (!(lowerName == "clamp"))
                                                    {
                                                        if (!(lowerName == "floor"))
                                                        {
                                                            if (!(lowerName == "ceil"))
                                                            {
                                                                if (!(lowerName == "round"))
                                                                {
                                                                    if (!(lowerName == "ifelse"))
                                                                    {
                                                                        if (lowerName == "stringcompare")
                                                                        {
                                                                            function = new Evaluator.StringCompareNode();
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        function = new Evaluator.IfElseNode();
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    function = new Evaluator.RoundNode();
                                                                }
                                                            }
                                                            else
                                                            {
                                                                function = new Evaluator.CeilNode();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            function = new Evaluator.FloorNode();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        function = new Evaluator.ClampNode();
                                                    }
                                                }
                                                else
                                                {
                                                    function = new Evaluator.LerpNode();
                                                }
                                            }
                                            else
                                            {
                                                function = new Evaluator.MaxNode();
                                            }
                                        }
                                        else
                                        {
                                            function = new Evaluator.MinNode();
                                        }
                                    }
                                    if (function != null)
                                    {
                                        // A count mismatch only warns: extra arguments are ignored
                                        // and missing ones become the constant 0, so min(4) acts
                                        // as min(4,0).
                                        if (arguments.Length != function.Arguments.Length)
                                        {
                                            Debug.LogWarningFormat("Not correct number of params for Function '{0}' (Got {1} ; Needed = {2})", new object[]
                                            {
                                                name,
                                                arguments.Length,
                                                function.Arguments.Length
                                            });
                                        }
                                        for (int i = 0; i < function.Arguments.Length; i++)
                                        {
                                            if (i < arguments.Length)
                                            {
                                                // Each argument is parsed in tree mode as its own
                                                // expression, which appends its root last, so the
                                                // last entry of nodes is that argument's tree.
                                                Evaluator.ParseParentheses(arguments[i]);
                                                function.Arguments[i] = Evaluator.nodes[Evaluator.nodes.Count - 1];
                                            }
                                            else
                                            {
                                                function.Arguments[i] = new Evaluator.NumberNode(0.0);
                                            }
                                        }
                                        // The function node goes in after its arguments; "{{" plus
                                        // the new count is its 1-based position, which
                                        // BuildLeafNode turns back into nodes[count - 1]. The
                                        // reference holds no operator characters, so later
                                        // splitting leaves it whole.
                                        Evaluator.nodes.Add(function);
                                        builder.Append("{{" + Evaluator.nodes.Count);
                                    }
                                    else
                                    {
                                        Debug.LogWarningFormat("Unknown Function name '{0}' (from '{1}')", new object[]
                                        {
                                            name,
                                            Evaluator.source
                                        });
                                        builder.Append("0");
                                    }
                                }
                                else
                                {
                                    // Function calls become nodes only in tree mode; when
                                    // evaluating directly the call warns and is replaced by 0,
                                    // which keeps the remaining text parseable.
                                    Debug.LogWarningFormat("Functions aren't supported in this script (Name '{0}', from '{1}')", new object[]
                                    {
                                        name,
                                        Evaluator.source
                                    });
                                    builder.Append("0");
                                }
                            }
                            else
                            {
                                // A group without a name is parsed on its own and its result
                                // spliced in: 2*(3+4) continues as 2*7, or as 2*{{n when building.
                                builder.Append(Evaluator.ParseParentheses(inner));
                            }
                            break;
                        }
                    }
                    // The input ran out before a matching ')'; a nested parse gets the text from
                    // start up to, not including, position - 1, and with position at the end no
                    // later '(' is found.
                    if (position >= expression.Length)
                    {
                        if (position - 1 - start > 0)
                        {
                            builder.Append(Evaluator.ParseParentheses(expression.Substring(start, position - 1 - start)));
                        }
                        break;
                    }
                }
                // Looks for the next group after the ')' just consumed; when none is left the
                // remaining text is copied and the loop ends.
                open = expression.IndexOf('(', position);
                if (open < 0)
                {
                    if (expression.Length - position > 0)
                    {
                        builder.Append(expression.Substring(position, expression.Length - position));
                    }
                    break;
                }
            }
            expression = builder.ToString();
        }
        if (Evaluator.buildTree)
        {
            // The flat text's root node is appended after every node its groups produced, and its
            // reference goes back to the caller; Compile takes the last node as the root of the
            // whole tree.
            Evaluator.nodes.Add(Evaluator.BuildNode(expression, 0));
            return "{{" + Evaluator.nodes.Count;
        }
        double value = Evaluator.EvaluateOperators(expression, 0);
        Evaluator.lastValue = value;
        // Spliced back as invariant text without an exponent, as the parts are read back.
        return value.ToString("0.#################", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits the flat text at the token of one level and evaluates each part at the next level, so
    /// tokens earlier in operatorTokens bind more loosely; parts at the last level are leaves.
    /// Parts are folded from right to left into result.
    /// </summary>
    static double EvaluateOperators(string expression, int level = 0)
    {
        bool isLastLevel = level == Evaluator.operatorTokens.Length - 1;
        // A level is skipped when the first character of its token is absent; if only that
        // character is present the split yields one part and the same recursion follows.
        if (!isLastLevel && expression.IndexOf(Evaluator.operatorTokens[level][0]) < 0)
        {
            return Evaluator.EvaluateOperators(expression, level + 1);
        }
        Evaluator.separator[0] = Evaluator.operatorTokens[level];
        // Empty parts are kept: they mark a '-' that is a sign, or an operand that counts as 0.
        string[] parts = expression.Split(Evaluator.separator, StringSplitOptions.None);
        double result = 0.0;
        for (int i = parts.Length - 1; i >= 0; i--)
        {
            double operand;
            // At the '-' level a part is joined back onto the part to its left when the '-'
            // between them is a sign.
            if (level == 11 && i > 0)
            {
                string previous = parts[i - 1].Trim();
                // An empty part between two '-' makes the second a sign too: "3--2" is 3-(-2).
                if (previous.Length == 0 && i > 1)
                {
                    i--;
                    parts[i] = parts[i] + '-' + parts[i + 1];
                }
                else
                for (int j = level + 1; j < Evaluator.operatorTokens.Length; j++)
                {
                    // If the left part ends with a tighter token such as '*', the '-' is the
                    // operand's sign: parts 2* and 3 rejoin as 2*-3, which the next level
                    // evaluates to -6.
                    if (GameUtils.EndsWithAt(previous, Evaluator.operatorTokens[j]))
                    {
                        i--;
                        parts[i] = parts[i] + '-' + parts[i + 1];
                        break;
                    }
                }
            }
            string part = parts[i].Trim();
            // An empty part is 0, which is what gives a leading sign its meaning: -5 splits into
            // an empty part and 5 and folds to 0 - 5.
            if (part.Length == 0)
            {
                operand = 0.0;
            }
            else if (!isLastLevel)
            {
                // Tighter operators are evaluated inside each part first, so in 1+2*3 the part 2*3
                // becomes 6 before the addition.
                operand = Evaluator.EvaluateOperators(part, level + 1);
            }
            else
            {
                // A leaf is tried as a menu variable, then the literal Rd for a fresh Unity random
                // value between 0 and 1, then a '{' key read from Context with 0 as default, and
                // otherwise EvaluateLeaf.
                ValueItem item = CMenu.FindVariable(part, false);
                if (item != null)
                {
                    operand = item.Amount;
                }
                else if (part.Equals("Rd"))
                {
                    operand = UnityEngine.Random.value;
                }
                else if (part[0] == '{' && Evaluator.Context != null)
                {
                    operand = Evaluator.Context.GetDoubleByKey(part, 0.0);
                }
                else
                {
                    operand = Evaluator.EvaluateLeaf(part);
                }
            }
            // The rightmost part seeds result; each part to its left is combined with the value of
            // everything to its right.
            if (i == parts.Length - 1)
            {
                result = operand;
            }
            else
            {
                switch ((Operator)level)
                {
                    // Comparisons therefore group from the right: a>b>c compares a with the 0 or 1
                    // produced by b>c.
                    case Operator.GreaterThan:
                        result = ((operand > result) ? 1.0 : 0.0);
                        break;
                    case Operator.GreaterOrEqual:
                        result = ((operand >= result) ? 1.0 : 0.0);
                        break;
                    case Operator.LessThan:
                        result = ((operand < result) ? 1.0 : 0.0);
                        break;
                    case Operator.LessOrEqual:
                        result = ((operand <= result) ? 1.0 : 0.0);
                        break;
                    case Operator.Add2:
                        result += operand;
                        break;
                    case Operator.Subtract:
                        // Every part right of the first is summed and the sum is taken from the
                        // first: 10-3-2 gives 2, then 5, then 10 - 5 = 5. A sign join that lands
                        // on index 0 subtracts result's starting 0, so 2*-3 alone yields -6.
                        if (i >= 1)
                        {
                            result += operand;
                        }
                        else
                        {
                            result = operand - result;
                        }
                        break;
                    case Operator.Multiply:
                        result *= operand;
                        break;
                    case Operator.Divide:
                        // Likewise 24/3/2 multiplies 2 by 3 into 6 and then gives 24 / 6 = 4.
                        if (i >= 1)
                        {
                            result *= operand;
                        }
                        else
                        {
                            result = operand / result;
                        }
                        break;
                    case Operator.Power:
                        // 2^3^2 folds as 3^2 = 9 first, then 2^9 = 512.
                        result = global::System.Math.Pow(operand, result);
                        break;
                    case Operator.Concatenate:
                        // ":" joins the two values as text, as trees do; the number is read from the joined text.
                        MathHelper.TryParseDouble(operand.ToString() + result.ToString(), out result);
                        break;
                    case Operator.And:
                        // Logical results are 1 or 0, and any nonzero operand counts as true.
                        result = ((operand != 0.0 && result != 0.0) ? 1.0 : 0.0);
                        break;
                    case Operator.Or:
                        result = ((operand != 0.0 || result != 0.0) ? 1.0 : 0.0);
                        break;
                    case Operator.Xor:
                        // True when exactly one side is zero; the == tests bind tighter than ^ in
                        // C#.
                        result = ((operand == 0.0 ^ result == 0.0) ? 1.0 : 0.0);
                        break;
                    case Operator.Equal:
                        result = ((operand == result) ? 1.0 : 0.0);
                        break;
                    case Operator.NotEqual:
                        result = ((operand != result) ? 1.0 : 0.0);
                        break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A leaf that starts with a digit or a joined sign, or any leaf while Variables is null, is
    /// parsed as a number.
    /// Any other leaf is looked up in Variables. A failure logs a warning and gives 0.
    /// </summary>
    public static double EvaluateLeaf(string text)
    {
        char first = text[0];
        // A leading digit or '-' means a number even when Variables is set.
        if ((first >= '0' && first <= '9') || first == '-' || Evaluator.Variables == null)
        {
            // Text starting with 0x is read as an unsigned hexadecimal integer through
            // GameUtils.TryParseUInt.
            if (text.Length > 1 && text[0] == '0' && text[1] == 'x')
            {
                uint hexValue;
                if (!GameUtils.TryParseUInt(text, out hexValue, true))
                {
                    Debug.LogWarning("Eval: '" + text + "' can't be parsed as Int (from '" + Evaluator.source + "')");
                    return 0.0;
                }
                return hexValue;
            }
            else
            {
                double number;
                if (!MathHelper.TryParseDouble(text, out number))
                {
                    // While a menu is displayed the failure is reported as a variable missing from
                    // that menu, otherwise as a failed parse.
                    if (MenuManager.DisplayedMenu != null)
                    {
                        Debug.LogWarningFormat("Warning: Variable '{0}' is not defined in Menu '{1}'\n", new object[]
                        {
                        text,
                        MenuManager.DisplayedMenu.ArrayFactory
                        });
                    }
                    else
                    {
                        Debug.LogWarning("Eval: '" + text + "' can't be parsed as Double (from '" + Evaluator.source + "')");
                    }

                    return 0.0;
                }
                return number;
            }
        }
        else
        {
            double result;
            if (!Evaluator.Variables.TryGetValue(text, out result))
            {
                // Missing names starting with TV_ give 0 without a warning.
                if (!GameUtils.StartsWithAt(text, "TV_", 0))
                {
                    Debug.LogWarning("Eval: Couldn't find '" + text + "' in dictionary (from '" + Evaluator.source + "')");
                }
                return 0.0;
            }
            return result;
        }
    }

    /// <summary>
    /// Returns a tree for the expression, or null for null. Empty text, a script variable, a menu
    /// variable and a plain number each become a single node without parsing; anything else goes
    /// through ParseParentheses in tree mode. Bare names become VariableNode only if Variables
    /// holds them while compiling.
    /// </summary>
    public static Evaluator.Node Compile(string expression, IniFile context = null)
    {
        if (expression == null)
        {
            return null;
        }
        if (expression.Length == 0)
        {
            return new Evaluator.StringNode(string.Empty);
        }
        // Both lookups use the lowercased text, while the number parse and the tree build use the
        // text as given.
        string lowerExpression = expression.ToLowerInvariant();
        MenuVariable variable = CMenu.FindScriptVariable(lowerExpression, true);
        if (variable != null)
        {
            return new Evaluator.EntryNode(variable.Entry);
        }
        ValueItem item = CMenu.FindVariable(lowerExpression, true);
        if (item != null)
        {
            // The menu variable's Amount is copied now, so later changes to it do not reach this
            // node.
            return new Evaluator.NumberNode(item.Amount);
        }
        double number;
        // A leading '$' keeps the text out of the number parse and sends it to the tree build.
        if (expression[0] != '$' && MathHelper.TryParseDouble(expression, out number))
        {
            return new Evaluator.NumberNode(number);
        }
        Evaluator.Context = ((context != null) ? context : GameUtils.Config);
        Evaluator.buildTree = true;
        Evaluator.source = expression;
        // Every node built here stays in nodes, and the "{{n" references in the flat text point
        // into that list.
        Evaluator.ParseParentheses(expression);
        Evaluator.buildTree = false;
        if (Evaluator.nodes.Count == 0)
        {
            Debug.LogWarningFormat("EvalTree of '{0}' didn't work ?!", new object[]
            {
                expression
            });
            return new Evaluator.NumberNode(0.0);
        }
        // The outermost ParseParentheses appends the root last, so this is the whole tree; earlier
        // entries are already linked into it.
        Evaluator.Node result = Evaluator.nodes[Evaluator.nodes.Count - 1];
        // Clearing lets the next Compile number its references from 1 again.
        Evaluator.nodes.Clear();
        return result;
    }

    /// <summary>
    /// Tree-building counterpart of one EvaluateOperators level: splits at the level's token and
    /// lets BuildOperatorNode chain the parts. Text starting with '@' becomes a string node without
    /// the '@', and text starting with http a string node as it stands, so tokens such as ':'
    /// inside them are never split.
    /// </summary>
    private static Evaluator.Node BuildNode(string expression, int level = 0)
    {
        if (expression[0] == '@')
        {
            return new Evaluator.StringNode(expression.Substring(1));
        }
        if (GameUtils.StartsWithAt(expression, "http", 0))
        {
            return new Evaluator.StringNode(expression);
        }
        Evaluator.separator[0] = Evaluator.operatorTokens[level];
        // A level that groups from the right splits at its first token only; the rest is built at
        // this level again.
        return Evaluator.BuildOperatorNode(level, expression.Split(Evaluator.separator, Evaluator.GroupsFromRight(level) ? 2 : int.MaxValue, StringSplitOptions.None), -1);
    }

    /// <summary>
    /// Powers and comparisons group from the right, as EvaluateOperators folds them: 2^3^2 is
    /// 2^9.
    /// </summary>
    private static bool GroupsFromRight(int level)
    {
        return level == (int)Operator.Power || (level >= (int)Operator.NotEqual && level <= (int)Operator.LessThan);
    }

    /// <summary>
    /// Builds a left-leaning chain from the parts at one level. Example: a-b-c becomes
    /// Sub(Sub(a,b),c); a level that groups from the right has two parts, the second built at this
    /// level again. The joining of a unary minus below mirrors EvaluateOperators.
    /// </summary>
    private static Evaluator.Node BuildOperatorNode(int level, string[] parts, int index = -1)
    {
        // -1 starts at the last part; the recursion that builds Left passes index - 1.
        if (index == -1)
        {
            index = parts.Length - 1;
        }
        // Same sign rule as EvaluateOperators at the '-' level, so both paths read 2*-3 and 3--2
        // alike.
        if (level == 11 && index > 0)
        {
            string previous = parts[index - 1].Trim();
            if (previous.Length == 0 && index > 1)
            {
                index--;
                parts[index] = parts[index] + '-' + parts[index + 1];
            }
            else
            for (int i = level + 1; i < Evaluator.operatorTokens.Length; i++)
            {
                if (GameUtils.EndsWithAt(previous, Evaluator.operatorTokens[i]))
                {
                    index--;
                    parts[index] = parts[index] + '-' + parts[index + 1];
                    break;
                }
            }
        }
        string part = parts[index].Trim();
        if (part.Length == 0)
        {
            // An empty part becomes a bare Node with empty text; being of Value kind, it lets a
            // leading sign such as -5 fold into a constant.
            return new Evaluator.Node();
        }
        // With no operator to the left of this part, it is built at the next level, or as a leaf
        // at the last one.
        if (index == 0)
        {
            if (level == Evaluator.operatorTokens.Length - 1)
            {
                return Evaluator.BuildLeafNode(part);
            }
            return Evaluator.BuildNode(part, level + 1);
        }
        else
        {
            Evaluator.BinaryNode node = null;
            switch ((Operator)level)
            {
                case Operator.GreaterThan:
                    node = new Evaluator.GreaterThanNode();
                    break;
                case Operator.GreaterOrEqual:
                    node = new Evaluator.GreaterOrEqualNode();
                    break;
                case Operator.LessThan:
                    node = new Evaluator.LessThanNode();
                    break;
                case Operator.LessOrEqual:
                    node = new Evaluator.LessOrEqualNode();
                    break;
                // The default case is the '+' level.
                default:
                    node = new Evaluator.AddNode();
                    break;
                case Operator.Subtract:
                    node = new Evaluator.SubtractNode();
                    break;
                case Operator.Multiply:
                    node = new Evaluator.MultiplyNode();
                    break;
                case Operator.Divide:
                    node = new Evaluator.DivideNode();
                    break;
                case Operator.Power:
                    node = new Evaluator.PowerNode();
                    break;
                case Operator.Concatenate:
                    node = new Evaluator.ConcatenateNode();
                    break;
                case Operator.And:
                    node = new Evaluator.AndNode();
                    break;
                case Operator.Or:
                    node = new Evaluator.OrNode();
                    break;
                case Operator.Xor:
                    node = new Evaluator.XorNode();
                    break;
                case Operator.Equal:
                    node = new Evaluator.EqualNode();
                    break;
                case Operator.NotEqual:
                    node = new Evaluator.NotEqualNode();
                    break;
            }
            // A right-grouping level's second part holds the rest of the chain and is built at
            // this level again; otherwise the part is built at the next level, or as a leaf at the
            // last.
            if (Evaluator.GroupsFromRight(level))
            {
                node.Right = Evaluator.BuildNode(part, level);
            }
            else if (level < Evaluator.operatorTokens.Length - 1)
            {
                node.Right = Evaluator.BuildNode(part, level + 1);
            }
            else
            {
                node.Right = Evaluator.BuildLeafNode(part);
            }
            // Left is finished before the fold test, so the test sees both complete sides and
            // 2*3+1 reduces to the single constant 7.
            node.Left = Evaluator.BuildOperatorNode(level, parts, index - 1);
            // When both sides are of Value kind the result cannot change, so it is folded into a
            // constant. Number and text nodes are of this kind; entries, variables, functions and
            // binary nodes are not. A join or a text side keeps its node, as its result is text.
            if (node.Left.GetKind() == NodeKind.Value && node.Right.GetKind() == NodeKind.Value && !(node is Evaluator.ConcatenateNode) && !node.Left.IsText() && !node.Right.IsText())
            {
                return new Evaluator.NumberNode(node.Evaluate());
            }
            return node;
        }
    }

    /// <summary>
    /// Turns one operand into a node, trying in order a script variable, a menu variable, Rd, a '{'
    /// form, a number, a name in Variables, a quoted string and finally plain text.
    /// </summary>
    private static Evaluator.Node BuildLeafNode(string text)
    {
        string lowerText = text.ToLowerInvariant();
        MenuVariable variable = CMenu.FindScriptVariable(lowerText, true);
        if (variable != null)
        {
            return new Evaluator.EntryNode(variable.Entry);
        }
        ValueItem item = CMenu.FindVariable(lowerText, true);
        if (item != null)
        {
            return new Evaluator.NumberNode(item.Amount);
        }
        if (text.Equals("Rd"))
        {
            return new Evaluator.RandomNode();
        }
        char first = text[0];
        if (first == '{')
        {
            if (text.Length > 1 && text[1] == '{')
            {
                // A "{{n" reference made by ParseParentheses returns the stored node itself,
                // linking that sub-tree into this one.
                return Evaluator.nodes[int.Parse(text.Substring(2)) - 1];
            }
            string key;
            // Other '{' text is split by Context into a path and a key: two or more path parts, or
            // one starting with '$', name an ini entry, and a single other part is a localization
            // key.
            string[] path = Evaluator.Context.SplitFullKey(text, out key);
            if (path.Length >= 2 || (path.Length == 1 && path[0].Length > 0 && path[0][0] == '$'))
            {
                return new Evaluator.EntryNode(path, key);
            }
            if (path.Length >= 1 && path[0].Length > 0)
            {
                return new Evaluator.LocalizedTextNode(path[0]);
            }
            Debug.LogWarning("No text within {} (from '" + Evaluator.source + "')");
            return new Evaluator.StringNode(string.Empty);
        }
        else
        {
            if ((first >= '0' && first <= '9') || first == '-')
            {
                if (text.Length > 1 && text[0] == '0' && text[1] == 'x')
                {
                    uint hexValue;
                    if (!GameUtils.TryParseUInt(text, out hexValue, true))
                    {
                        Debug.LogWarning("Eval: '" + text + "' can't be parsed as Int (from '" + Evaluator.source + "')");
                        return new Evaluator.NumberNode(0.0);
                    }
                    else
                    {
                        // The unsigned value reaches the NumberNode as a positive double, so
                        // 0xFF000000 stays 4278190080.
                        long wideValue = hexValue;
                        return new Evaluator.NumberNode(wideValue);
                    }
                }
                else
                {
                    double number;
                    if (!MathHelper.TryParseDouble(text, out number))
                    {
                        Debug.LogWarning("Eval: '" + text + "' can't be parsed as Double (from '" + Evaluator.source + "')");
                        return new Evaluator.NumberNode(0.0);
                    }
                    return new Evaluator.NumberNode(number);
                }
            }
            else
            {
                // Only names already in Variables while compiling become VariableNode; any other
                // bare word falls through to a StringNode and evaluates to 0.
                if (Evaluator.Variables != null && Evaluator.Variables.ContainsKey(text))
                {
                    return new Evaluator.VariableNode(text);
                }
                // Quotes are stripped, but the node still evaluates to 0: "5" in quotes gives text
                // 5 and number 0.
                if (text.Length > 1 && text[0] == '\"' && text[text.Length - 1] == '\"')
                {
                    return new Evaluator.StringNode(text.Substring(1, text.Length - 2));
                }
                return new Evaluator.StringNode(text);
            }
        }
    }
    /// <summary>
    /// The index is the level and matches Operator. A two-character token comes before any
    /// one-character token made from its characters, so a&gt;=b is split at &gt;= before the level
    /// for &gt; is reached.
    /// </summary>
    static string[] operatorTokens = new string[]
    {
        ":",
        "&&",
        "||",
        "^^",
        "!=",
        "==",
        ">=",
        "<=",
        ">",
        "<",
        "+",
        "-",
        "*",
        "/",
        "^"
    };
    /// <summary>
    /// Passed to Localization.GetText by every LocalizedTextNode on each read.
    /// </summary>
    public static int LanguageIndex = 0;
    /// <summary>
    /// One-element array reused for each String.Split; every call reads it before a deeper call
    /// overwrites it.
    /// </summary>
    private static readonly string[] separator = new string[1];
    /// <summary>
    /// Nodes built by the current Compile; a "{{n" reference in flat text means nodes[n - 1].
    /// </summary>
    private static List<Evaluator.Node> nodes = new List<Evaluator.Node>();

    /// <summary>
    /// Base of every compiled node. Its Evaluate parses ToText, so a node that only supplies text
    /// still yields a number when that text is numeric; a bare Node has empty text.
    /// </summary>
    public class Node
    {
        public Node()
        {
        }

        public virtual double Evaluate()
        {
            double result;
            if (MathHelper.TryParseDouble(ToText(), out result))
            {
                return result;
            }
            return 0.0;
        }

        public float EvaluateFloat()
        {
            return (float)Evaluate();
        }

        public virtual string ToText()
        {
            return string.Empty;
        }

        public virtual bool IsText()
        {
            return false;
        }

        public virtual void Refresh()
        {
        }

        /// <summary>
        /// The compiled-tree counterpart of EvaluateWithVariables: Variables is set only for this
        /// evaluation, while Context stays set.
        /// </summary>
        public double EvaluateWith(Dictionary<string, double> variables, IniFile context = null)
        {
            Evaluator.Variables = variables;
            Evaluator.Context = ((context != null) ? context : GameUtils.Config);
            double result = Evaluate();
            Evaluator.Variables = null;
            return result;
        }

        /// <summary>
        /// Large values skip the float path, since a float holds integers exactly only up to
        /// 16777216. Above it the rounded value is cast through uint, so 0xFF000000 (4278190080)
        /// returns as the int -16777216 with the same bits, which ToColor turns back into uint.
        /// </summary>
        public int EvaluateInt()
        {
            double value = Evaluate();
            if (value > 16777216.0)
            {
                uint unsignedValue = (uint)global::System.Math.Round(value);
                return (int)unsignedValue;
            }
            if (value < -16777216.0)
            {
                return (int)global::System.Math.Round(value);
            }
            return Mathf.RoundToInt((float)value);
        }

        /// <summary>
        /// Unlike EvaluateInt, this always rounds through float.
        /// </summary>
        public int EvaluateRounded()
        {
            return Mathf.RoundToInt((float)Evaluate());
        }

        public int EvaluateRoundedWith(Dictionary<string, double> variables, IniFile context = null)
        {
            return Mathf.RoundToInt((float)EvaluateWith(variables, context));
        }

        /// <summary>
        /// A ColorNode gives its colour directly; any other node is read as a packed integer
        /// through EvaluateInt and CMenu.UnpackColor.
        /// </summary>
        public Color ToColor()
        {
            Evaluator.ColorNode colorNode = this as Evaluator.ColorNode;
            if (colorNode != null)
            {
                return colorNode.Color;
            }
            return CMenu.UnpackColor((uint)EvaluateInt());
        }

        /// <summary>
        /// Only Value-kind nodes take part in constant folding in BuildOperatorNode.
        /// </summary>
        public virtual NodeKind GetKind()
        {
            return NodeKind.Value;
        }

        /// <summary>
        /// True when a VariableNode with this name is in the tree; every other leaf, entries
        /// included, answers false.
        /// </summary>
        public virtual bool ContainsName(string name)
        {
            return false;
        }

        /// <summary>
        /// Negates a NumberNode in place; text, entry and localized nodes log an error, and the
        /// rest do nothing.
        /// </summary>
        public virtual void Invert()
        {
        }
    }

    /// <summary>
    /// A constant: what folding, menu variables and parsed literals produce.
    /// </summary>
    public class NumberNode : Evaluator.Node
    {
        public NumberNode(double value = 0.0)
        {
            this.Value = value;
        }

        public override string ToText()
        {
            return this.Value.ToString();
        }

        public override double Evaluate()
        {
            return this.Value;
        }

        public override void Invert()
        {
            this.Value = -this.Value;
        }

        public double Value;
    }

    /// <summary>
    /// Holds a colour for ToColor; its text is the colour's ToString.
    /// </summary>
    public class ColorNode : Evaluator.Node
    {
        public ColorNode(Color color)
        {
            this.Color = color;
        }

        public override string ToText()
        {
            return this.Color.ToString();
        }

        public Color Color;
    }

    /// <summary>
    /// Wraps any object; its number comes from the base Evaluate parsing the object's ToString
    /// text.
    /// </summary>
    public class ObjectNode : Evaluator.Node
    {
        public ObjectNode(object payload)
        {
            this.Payload = payload;
        }

        public override string ToText()
        {
            return this.Payload.ToString();
        }

        public object Payload;
    }

    /// <summary>
    /// A text constant: Evaluate is always 0 and IsText is true, so folding leaves it alone and a
    /// join uses its text.
    /// </summary>
    public class StringNode : Evaluator.Node
    {
        public StringNode(string text)
        {
            this.Text = text;
        }

        public override string ToText()
        {
            return this.Text;
        }

        public override double Evaluate()
        {
            return 0.0;
        }

        public override void Invert()
        {
            Debug.LogError("Can't Invert this value");
        }

        public override bool IsText()
        {
            return true;
        }

        public string Text;
    }

    /// <summary>
    /// Base for leaves whose value can change between evaluations; their Leaf kind keeps them out
    /// of folding.
    /// </summary>
    public class LeafNode : Evaluator.Node
    {
        public LeafNode()
        {
        }

        public override NodeKind GetKind()
        {
            return NodeKind.Leaf;
        }
    }

    /// <summary>
    /// Reads Variables on each evaluation under the name given when compiled. A missing name gives
    /// 0 and a warning unless it starts with TV_; as text, a missing name gives the name itself.
    /// </summary>
    public class VariableNode : Evaluator.LeafNode
    {
        public VariableNode(string variableName)
        {
            this.VariableName = variableName;
        }

        public override double Evaluate()
        {
            double result;
            if (Evaluator.Variables == null || !Evaluator.Variables.TryGetValue(this.VariableName, out result))
            {
                if (!GameUtils.StartsWithAt(this.VariableName, "TV_", 0))
                {
                    Debug.LogWarning("Eval: Couldn't find '" + this.VariableName + "' in dictionary");
                }
                return 0.0;
            }
            return result;
        }

        public override string ToText()
        {
            double value;
            if (Evaluator.Variables == null || !Evaluator.Variables.TryGetValue(this.VariableName, out value))
            {
                return this.VariableName;
            }
            return value.ToString();
        }

        public override bool ContainsName(string name)
        {
            return name == this.VariableName;
        }

        public string VariableName;
    }

    /// <summary>
    /// Draws a new Unity random value on every Evaluate, so an expression using Rd twice gets two
    /// values.
    /// </summary>
    public class RandomNode : Evaluator.LeafNode
    {
        public RandomNode()
        {
        }

        public override double Evaluate()
        {
            return UnityEngine.Random.value;
        }
    }

    /// <summary>
    /// Reads an ini entry through ConfigAccessor on each evaluation, located either by path and key
    /// or from a script variable's entry.
    /// </summary>
    public class EntryNode : Evaluator.LeafNode
    {
        public EntryNode(string[] path, string key = null)
        {
            this.Lookup = new ConfigAccessor(path, key, false);
        }

        public EntryNode(IniFile.CEntry entry)
        {
            this.Lookup = new ConfigAccessor(entry);
        }

        public override NodeKind GetKind()
        {
            return NodeKind.Entry;
        }

        public override double Evaluate()
        {
            return this.Lookup.GetDouble(-1);
        }

        public override string ToText()
        {
            return this.Lookup.GetString(-1);
        }

        public override void Invert()
        {
            Debug.LogError("Can't Invert this value");
        }

        /// <summary>
        /// Resolves the entry's variables first, then reports text when the entry did not parse as
        /// a value.
        /// </summary>
        public override bool IsText()
        {
            this.Lookup.ResolveVariables();
            return !this.Lookup.CurrentEntry.IsParsed();
        }

        /// <summary>
        /// Re-fetches the entry by its section name and key through CGameSys.GetOrCreateIniEntry,
        /// passing the current number; an entry with no section is left as it is.
        /// </summary>
        public override void Refresh()
        {
            if (this.Lookup.CurrentEntry.Section != null)
            {
                this.Lookup.CurrentEntry = CGameSys.GetOrCreateIniEntry(this.Lookup.CurrentEntry.Section.Name, this.Lookup.CurrentEntry.Key, this.Lookup.GetDouble(-1), true);
            }
        }

        public ConfigAccessor Lookup;
    }

    /// <summary>
    /// A localization key read with the shared LanguageIndex on each use. Its number comes from
    /// EvaluateLeaf on the looked-up text, so text starting with a digit or '-' is parsed, and
    /// other text is looked up in Variables while they are set.
    /// </summary>
    public class LocalizedTextNode : Evaluator.LeafNode
    {
        public LocalizedTextNode(string key)
        {
            this.Key = key;
        }

        public override double Evaluate()
        {
            return Evaluator.EvaluateLeaf(Localization.GetText(this.Key, true, Evaluator.LanguageIndex));
        }

        public override string ToText()
        {
            return Localization.GetText(this.Key, true, Evaluator.LanguageIndex);
        }

        public override void Invert()
        {
            Debug.LogError("Can't Invert this value");
        }

        public override bool IsText()
        {
            return true;
        }

        public string Key;
    }

    /// <summary>
    /// Operator node whose sides are set by BuildOperatorNode; Refresh and ContainsName go down
    /// both sides, and its text is the formatted result.
    /// </summary>
    public class BinaryNode : Evaluator.Node
    {
        public BinaryNode()
        {
        }

        public override NodeKind GetKind()
        {
            return NodeKind.Binary;
        }

        public override bool ContainsName(string name)
        {
            return this.Left.ContainsName(name) || this.Right.ContainsName(name);
        }

        public override void Refresh()
        {
            this.Left.Refresh();
            this.Right.Refresh();
        }

        public override string ToText()
        {
            return this.Evaluate().ToString();
        }

        public Evaluator.Node Left;

        public Evaluator.Node Right;
    }

    public class AddNode : Evaluator.BinaryNode
    {
        public AddNode()
        {
        }

        public override double Evaluate()
        {
            return this.Left.Evaluate() + this.Right.Evaluate();
        }
    }

    public class GreaterThanNode : Evaluator.BinaryNode
    {
        public GreaterThanNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() > this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    public class GreaterOrEqualNode : Evaluator.BinaryNode
    {
        public GreaterOrEqualNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() >= this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    public class LessThanNode : Evaluator.BinaryNode
    {
        public LessThanNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() < this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    public class LessOrEqualNode : Evaluator.BinaryNode
    {
        public LessOrEqualNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() <= this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    public class SubtractNode : Evaluator.BinaryNode
    {
        public SubtractNode()
        {
        }

        public override double Evaluate()
        {
            return this.Left.Evaluate() - this.Right.Evaluate();
        }
    }

    public class MultiplyNode : Evaluator.BinaryNode
    {
        public MultiplyNode()
        {
        }

        public override double Evaluate()
        {
            return this.Left.Evaluate() * this.Right.Evaluate();
        }
    }

    public class DivideNode : Evaluator.BinaryNode
    {
        public DivideNode()
        {
        }

        public override double Evaluate()
        {
            // Division by zero follows double rules and gives an infinity or NaN, not an
            // exception.
            return this.Left.Evaluate() / this.Right.Evaluate();
        }
    }

    public class PowerNode : Evaluator.BinaryNode
    {
        public PowerNode()
        {
        }

        public override double Evaluate()
        {
            return global::System.Math.Pow(this.Left.Evaluate(), this.Right.Evaluate());
        }
    }

    /// <summary>
    /// Joins the sides' texts; Evaluate is the base one that parses the joined text, so 1:5 gives
    /// 15, and the node is never folded.
    /// </summary>
    public class ConcatenateNode : Evaluator.BinaryNode
    {
        public ConcatenateNode()
        {
        }

        public override bool IsText()
        {
            return true;
        }

        public override string ToText()
        {
            return this.Left.ToText() + this.Right.ToText();
        }
    }

    public class AndNode : Evaluator.BinaryNode
    {
        public AndNode()
        {
        }

        /// <summary>
        /// C# &amp;&amp; skips Right when Left is 0, so a Right side is then not evaluated at all.
        /// </summary>
        public override double Evaluate()
        {
            return (this.Left.Evaluate() != 0.0 && this.Right.Evaluate() != 0.0) ? 1.0 : 0.0;
        }
    }

    public class OrNode : Evaluator.BinaryNode
    {
        public OrNode()
        {
        }

        public override double Evaluate()
        {
            // Right is evaluated only when Left is 0.
            return (this.Left.Evaluate() != 0.0 || this.Right.Evaluate() != 0.0) ? 1.0 : 0.0;
        }
    }

    public class XorNode : Evaluator.BinaryNode
    {
        public XorNode()
        {
        }

        public override double Evaluate()
        {
            // Both sides are always evaluated.
            return ((this.Left.Evaluate() == 0.0) != (this.Right.Evaluate() == 0.0)) ? 1.0 : 0.0;
        }
    }

    public class EqualNode : Evaluator.BinaryNode
    {
        public EqualNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() == this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    public class NotEqualNode : Evaluator.BinaryNode
    {
        public NotEqualNode()
        {
        }

        public override double Evaluate()
        {
            return (this.Left.Evaluate() != this.Right.Evaluate()) ? 1.0 : 0.0;
        }
    }

    /// <summary>
    /// Arguments has a fixed size set by each subclass constructor through Allocate;
    /// ParseParentheses fills every slot, using 0 for any missing argument.
    /// </summary>
    public class FunctionNode : Evaluator.Node
    {
        public FunctionNode()
        {
        }

        public void Allocate(int count)
        {
            this.Arguments = new Evaluator.Node[count];
        }

        public override NodeKind GetKind()
        {
            return NodeKind.Function;
        }

        public override bool ContainsName(string name)
        {
            for (int i = 0; i < this.Arguments.Length; i++)
            {
                if (this.Arguments[i].ContainsName(name))
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToText()
        {
            return this.Evaluate().ToString();
        }

        public Evaluator.Node[] Arguments;
    }

    public class MinNode : Evaluator.FunctionNode
    {
        public MinNode()
        {
            this.Allocate(2);
        }

        public override double Evaluate()
        {
            double first = this.Arguments[0].Evaluate();
            double second = this.Arguments[1].Evaluate();
            return (first < second) ? first : second;
        }
    }

    /// <summary>
    /// Gets its two-slot Arguments from MinNode's constructor and only replaces the comparison.
    /// </summary>
    public class MaxNode : Evaluator.MinNode
    {
        public MaxNode()
        {
        }

        public override double Evaluate()
        {
            double first = this.Arguments[0].Evaluate();
            double second = this.Arguments[1].Evaluate();
            return (first > second) ? first : second;
        }
    }

    public class LerpNode : Evaluator.FunctionNode
    {
        public LerpNode()
        {
            this.Allocate(3);
        }

        public override double Evaluate()
        {
            double from = this.Arguments[0].Evaluate();
            double to = this.Arguments[1].Evaluate();
            double t = this.Arguments[2].Evaluate();
            // t is not clamped: lerp(10,20,0.25) gives 7.5 + 5 = 12.5, and t = 2 gives 30.
            return from * (1.0 - t) + to * t;
        }
    }

    public class ClampNode : Evaluator.FunctionNode
    {
        public ClampNode()
        {
            this.Allocate(3);
        }

        public override double Evaluate()
        {
            double value = this.Arguments[0].Evaluate();
            double min = this.Arguments[1].Evaluate();
            double max = this.Arguments[2].Evaluate();
            // The lower bound is tested first: clamp(5,0,3) gives 3, and with min above max a
            // value below min gives min.
            return (value < min) ? min : ((value > max) ? max : value);
        }
    }

    public class FloorNode : Evaluator.FunctionNode
    {
        public FloorNode()
        {
            this.Allocate(1);
        }

        public override double Evaluate()
        {
            // The argument is narrowed to float first, so the result follows float precision; ceil
            // and round do the same.
            return (double)Mathf.Floor(this.Arguments[0].EvaluateFloat());
        }
    }

    public class CeilNode : Evaluator.FunctionNode
    {
        public CeilNode()
        {
            this.Allocate(1);
        }

        public override double Evaluate()
        {
            return (double)Mathf.Ceil(this.Arguments[0].EvaluateFloat());
        }
    }

    public class RoundNode : Evaluator.FunctionNode
    {
        public RoundNode()
        {
            this.Allocate(1);
        }

        public override double Evaluate()
        {
            // Mathf.Round sends a value exactly halfway between two integers to the even one, so
            // 2.5 gives 2.
            return (double)Mathf.Round(this.Arguments[0].EvaluateFloat());
        }
    }

    public class IfElseNode : Evaluator.FunctionNode
    {
        public IfElseNode()
        {
            this.Allocate(3);
        }

        public override bool IsText()
        {
            return this.Arguments[1].IsText() || this.Arguments[2].IsText();
        }

        public override double Evaluate()
        {
            // Only the chosen branch is evaluated; ToText evaluates the condition again before
            // taking that branch's text.
            return (this.Arguments[0].Evaluate() != 0.0) ? this.Arguments[1].Evaluate() : this.Arguments[2].Evaluate();
        }

        public override string ToText()
        {
            return (this.Arguments[0].Evaluate() != 0.0) ? this.Arguments[1].ToText() : this.Arguments[2].ToText();
        }
    }

    public class StringCompareNode : Evaluator.FunctionNode
    {
        public StringCompareNode()
        {
            this.Allocate(2);
        }

        public override double Evaluate()
        {
            // 0 means the two texts are equal; the sign gives their ordinal order.
            return (double)string.CompareOrdinal(this.Arguments[0].ToText(), this.Arguments[1].ToText());
        }
    }
}
