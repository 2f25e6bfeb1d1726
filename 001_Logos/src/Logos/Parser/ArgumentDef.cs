/*
 * Describes one input in a function header: its name, its kind (required, optional or rest) and,
 * for optional inputs, a default expression. An optional input's default source is scanned, run
 * through a Filter and compiled by Compile into RunBlock, a delegate from Workspace to the default
 * value; Execute calls RunBlock. The copy constructor rebuilds the default from the source's
 * DefExprScan, and ToString writes the input back in header syntax.
 */
using System;
using System.Linq.Expressions;
using Logos.Functions;

namespace Logos
{
    public sealed class ArgumentDef : NamedObject
    {
        private readonly ArgumentType argClass;
        private readonly Filter defaultExprSrc;

        public ArgumentType Class { get { return argClass; } }

        /// <summary>
        /// Compile and the copy constructor parse from this queue; only optional inputs set
        /// defaultExprSrc, so for other kinds it is built over null.
        /// </summary>
        public TokenQueue DefExprScan()
        {
            return new TokenQueue(defaultExprSrc);
        }

        public ArgumentDef(
            string name
            , ArgumentType c = ArgumentType.Required
            , TokenQueue expr = null
            , LogoExpression parent = null)
            : base(name)
        {
            argClass = c;
            RunBlock = null;
            // Only optional inputs carry a default; with a null expr the Filter stays empty and
            // RunBlock stays null.
            if (c == ArgumentType.Optional)
            {
                defaultExprSrc = new Filter();
                if (expr != null)
                {
                    var s = new Scanner();
                    // A failure while scanning or filtering throws ArgOptionalError with the raw
                    // code; ParseHeaderArgs in Function catches it and keeps its message as Error.
                    if (s.Run(expr.Code))
                    {
                        if (defaultExprSrc.Run(s))
                        {
                                // parent is the function whose header is being parsed, so the
                                // default is compiled in its context.
                                Compile(parent);
                        }
                        else
                        {
                            throw new LogoCompilerException(FunctionMessages.ArgOptionalError, expr.Code);
                        }
                    }
                    else
                    {
                        throw new LogoCompilerException(FunctionMessages.ArgOptionalError, expr.Code);
                    }
                }
            }
        }

        /// <summary>
        /// The copy keeps name and kind; an optional default is refiltered from the source's
        /// DefExprScan and compiled again with no parent, giving the copy its own RunBlock.
        /// </summary>
        public ArgumentDef(ArgumentDef src)
            : base(src.Name)
        {
            argClass = src.argClass;
            RunBlock = null;
            if (argClass == ArgumentType.Optional)
            {
                this.defaultExprSrc = new Filter();
                this.defaultExprSrc.Run(src.DefExprScan());
                Compile(null);
            }
        }
        public Func<Workspace, Object> RunBlock { get; private set; }

        private void Compile(LogoExpression parent)
        {
            TokenQueue defscan = this.DefExprScan();
            ParameterExpression WExpr = Expression.Parameter(typeof(Workspace),"workspace");
            BlockExpression block = LogoExpression.ParseToBlock(defscan,
                parent, WExpr, true, true);
            var lambda = Expression.Lambda<Func<Workspace,object>>(block, WExpr);

            // A void block yields no value, so it is rejected with ExpectedValue over the span
            // from the Filter's Front to Back.
            if (block.Type != typeof(void))
            {
                RunBlock = lambda.Compile();
            }
            else
            {
                throw new LogoRunException(this.defaultExprSrc.Front,
                    this.defaultExprSrc.Back, ParserMessages.ExpectedValue);
            }
        }
        public Object Execute(Workspace w)
        {
            return this.RunBlock(w);
        }
        /// <summary>
        /// For example, a required input x gives ":x", an optional y whose default code is 5 gives
        /// "[:y 5]", and a rest input z gives "[:z]".
        /// </summary>
        public override string ToString()
        {
            switch (argClass)
            {
                case ArgumentType.Required:
                    return ":" + Name;
                case ArgumentType.Optional:
                    return "[:" + Name + ' ' + defaultExprSrc.Code + ']';
                case ArgumentType.Rest:
                    return "[:" + Name + ']';
                default:
                    return ":" + Name + '(' + ParserMessages.ErrorStatement + ')';
            }
        }
    }
}
