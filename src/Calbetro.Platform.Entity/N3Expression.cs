using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbetro.Logics;
using Calbetro.Platform.Entity;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Describes N3 translation of DbExpression
    /// </summary>
    internal class N3Expression
    {
        private static readonly QName OutputFormatAttribute = Logics.Names.Root.CreateConstant("outputFormat");
        private static readonly QName InputFormatAttribute = Logics.Names.Root.CreateConstant("inputFormat");
        private static readonly QName ObjectClassName = Logics.Names.Root.CreateConstant("object");

        /// <summary>
        /// Cached text. Changes made to Statements after the first ToString are not reflected.
        /// </summary>
        private string asString;

        public N3Expression(IEnumerable<Statement> statements, OutputDescription output)
        {
            // Null statements become an empty list and null output an empty description. Input
            // stays null unless the three-argument constructor sets it.
            Statements = statements != null ? statements.ToList() : new List<Statement>();
            Output = output ?? new OutputDescription();
        }

        public N3Expression(IEnumerable<Statement> statements, InputDescription inputParameters, OutputDescription output)
            : this(statements, output)
        {
            Input = inputParameters;
        }

        public string AsString => ToString();

        public List<Statement> Statements { get; private set; }
        public OutputDescription Output { get; private set; }
        public InputDescription Input { get; private set; }

        /// <summary>
        /// Always false, so IsConstant is always true.
        /// </summary>
        public bool IsParamBound()
        {
            return false;
        }

        public bool IsConstant()
        {
            return !IsParamBound();
        }

        public override string ToString()
        {
            if (asString == null)
            {
                // Statements are written before the prefixes are emitted. The prefix text is then
                // placed in front of the statement text.
                using (var stringWriter = new StringWriter())
                {
                    var namespaceManager = NamespaceManagerExtensions.CreateNamespaceManager(false);
                    var writer = Logics.NTriples.WriterExtensions.CreateWriter(namespaceManager, Logics.NTriples.WriterExtensions.Options.OneLine);
                    writer.Write(Statements, stringWriter);
                    using (var sw1 = new StringWriter())
                    {
                        writer.WritePrefixes(sw1, namespaceManager.Prefixes);
                        asString = sw1 + stringWriter.ToString();
                    }
                }
            }

            return asString;
        }

        public static N3Expression FromString(string n3)
        {
            using (var stringReader = new StringReader(n3))
            {
                var stmts = Logics.NTriples.N3.Parse(stringReader).ToList();
                var output = new OutputDescription();
                var input = new InputDescription();
                // Only a single statement whose subject is a formula is unpacked. Any other input
                // is kept as parsed, with empty input and output descriptions.
                if (stmts.Count == 1)
                {
                    var formula = stmts[0].Subject as Formula;
                    if (formula != null)
                    {
                        var outVar = formula[Logics.Names.N3.Assert.Input];
                        var inList = outVar as IEnumerable<QName>;
                        if (inList != null)
                            input.Properties = inList.Select((v, i) => new ParameterDescription(v.LocalName, null, i, v)).ToArray();
                        outVar = formula[Logics.Names.N3.Assert.Output];
                        // An output given as a list yields its one element. An empty list gives
                        // null, and more than one element throws.
                        if (outVar is IEnumerable<QName>)
                            outVar = ((IEnumerable<QName>) outVar).SingleOrDefault();
                        output.OutputVar = (QName) outVar;

                        //Parameters
                        var parameters = formula[OutputFormatAttribute] as IEnumerable<QName>;
                        var paramList = new List<ParameterDescription>();
                        if (parameters != null)
                        {
                            var pars = parameters.ToArray();
                            for (var i = 0; i < pars.Length; i++)
                            {
                                paramList.Add(new ParameterDescription(
                                    pars[i].AsList()[0].LocalName,
                                    pars[i].AsList()[1],
                                    i,
                                    pars[i].AsList()[0]
                                    ));
                            }
                            output.Properties = paramList.ToArray();
                        }
                        // The formula's own statements replace the parsed wrapper statement.
                        stmts = formula.ToList();
                    }
                }
                return new N3Expression(stmts, input, output);
            }
        }
    }
}
