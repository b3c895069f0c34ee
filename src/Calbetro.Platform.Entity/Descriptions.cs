using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// A named and typed value of an N3 expression, held by a variable (or a constant)
    /// </summary>
    internal class ParameterDescription
    {
        /// <summary>
        /// Index is the position of the value in the expression's input or output. VariableName is
        /// the N3 variable that holds it.
        /// </summary>
        public ParameterDescription(string name, QName type, int index, QName variableName)
        {
            Name = name;
            Type = type;
            Index = index;
            VariableName = variableName;
        }

        public string Name { get; private set; }
        public QName Type { get; private set; }
        public int Index { get; private set; }
        public QName VariableName { get; private set; }
    }

    internal class InputDescription
    {
        public ParameterDescription[] Properties { get; set; }
    }

    internal class OutputDescription
    {
        public QName OutputVar { get; set; }
        public ParameterDescription[] Properties { get; set; }

        /// <summary>
        /// Returns a copy in which every use of variable source becomes target. Other properties
        /// are reused as they are, and null Properties stays null.
        /// </summary>
        public OutputDescription Replace(QName source, QName target)
        {
            return new OutputDescription
            {
                OutputVar = source.Equals(OutputVar) ? target : OutputVar,
                Properties = Properties?.Select(p => source.Equals(p.VariableName) ? new ParameterDescription(p.Name, p.Type, p.Index, target) : p).ToArray()
            };
        }
    }
}
