using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// DbParameter whose DbType is inferred from the first non-null value until a type is set
    /// explicitly.
    /// </summary>
    internal sealed class N3Parameter : DbParameter, IDbDataParameter, IDataParameter, ICloneable
    {
        private DbType dbType;
        private ParameterDirection direction = ParameterDirection.Input;
        private bool inferType;
        private string paramName;
        private object paramValue;
        private int size;
        private string sourceColumn;
        private DataRowVersion sourceVersion = DataRowVersion.Current;

        public override bool SourceColumnNullMapping
        {
            get;
            set;
        }

        public override string ToString()
        {
            return paramName;
        }

        /// <summary>
        /// Guid, TimeSpan and bool are tested before the TypeCode switch. Guid and TimeSpan report
        /// TypeCode.Object, and Boolean has no case in the switch.
        /// </summary>
        private void SetTypeFromValue()
        {
            // A null or DBNull value leaves inference pending for a later value.
            if (paramValue == null || paramValue == DBNull.Value)
            {
                return;
            }
            if (paramValue is Guid)
            {
                // Assigning through the DbType property clears inferType. Once one value has been
                // inferred, later values keep that type.
                DbType = DbType.Guid;
                return;
            }
            if (paramValue is TimeSpan)
            {
                DbType = DbType.Time;
                return;
            }
            if (paramValue is bool)
            {
                // bool maps to DbType.Byte.
                DbType = DbType.Byte;
                return;
            }

            var typeCode = Type.GetTypeCode(paramValue.GetType());
            switch (typeCode)
            {
                case TypeCode.SByte:
                    DbType = DbType.SByte;
                    break;

                case TypeCode.Byte:
                    DbType = DbType.Byte;
                    break;

                case TypeCode.Int16:
                    DbType = DbType.Int16;
                    break;

                case TypeCode.UInt16:
                    DbType = DbType.UInt16;
                    break;

                case TypeCode.Int32:
                    DbType = DbType.Int32;
                    break;

                case TypeCode.UInt32:
                    DbType = DbType.UInt32;
                    break;

                case TypeCode.Int64:
                    DbType = DbType.Int64;
                    break;

                case TypeCode.UInt64:
                    DbType = DbType.UInt64;
                    break;

                case TypeCode.DateTime:
                    DbType = DbType.DateTime;
                    break;

                case TypeCode.String:
                    DbType = DbType.String;
                    break;

                case TypeCode.Single:
                    DbType = DbType.Single;
                    break;

                case TypeCode.Double:
                    DbType = DbType.Double;
                    break;

                case TypeCode.Decimal:
                    DbType = DbType.Decimal;
                    break;

                case TypeCode.Object:
                default:
                    DbType = DbType.Object;
                    break;
            }
        }

        /// <summary>
        /// Inference is re-enabled, but the current DbType stays until the next Value assignment.
        /// </summary>
        public override void ResetDbType()
        {
            inferType = true;
        }

        /// <summary>
        /// Rough byte count per value. Null is 4, byte[] is its length, a string is 4 per character
        /// ("abc" gives 12), decimal and float are 64, and everything else is 32.
        /// </summary>
        internal long EstimatedSize()
        {
            if (Value == null || Value == DBNull.Value)
            {
                return 4;
            }
            if (Value is byte[])
            {
                return (Value as byte[]).Length;
            }
            if (Value is string)
            {
                return (Value as string).Length * 4;
            }
            if (Value is decimal)
            {
                return 64;
            }
            if (Value is float)
            {
                return 64;
            }
            return 32;
        }

        public N3Parameter()
        {
            inferType = true;
        }

        public N3Parameter(string parameterName, object value)
            : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// The null value triggers no inference, and the explicit DbType then turns inference off.
        /// </summary>
        public N3Parameter(string parameterName, DbType dbType)
            : this(parameterName, null)
        {
            DbType = dbType;
        }

        public N3Parameter(string parameterName, DbType dbType, int size)
            : this(parameterName, dbType)
        {
            this.size = size;
        }

        public N3Parameter(string parameterName, DbType dbType, int size, string sourceColumn)
            : this(parameterName, dbType)
        {
            this.size = size;
            direction = ParameterDirection.Input;
            this.sourceColumn = sourceColumn;
            sourceVersion = DataRowVersion.Current;
        }

        /// <summary>
        /// Used by Clone. The explicit type turns off inference before the value is assigned.
        /// </summary>
        internal N3Parameter(string name, DbType type, ParameterDirection dir, string col, DataRowVersion ver, object val)
            : this(name, type)
        {
            direction = dir;
            sourceColumn = col;
            sourceVersion = ver;
            Value = val;
        }

        public N3Parameter(string parameterName, DbType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value)
            : this(parameterName, dbType, size, sourceColumn)
        {
            this.direction = direction;
            this.sourceVersion = sourceVersion;
            IsNullable = isNullable;
            Precision = precision;
            Scale = scale;
            Value = value;
        }

        internal N3ParameterCollection Collection { get; set; }

        internal bool TypeHasBeenSet
        {
            get { return inferType == false; }
        }

        internal Encoding Encoding
        {
            get;
            set;
        }

        internal string BaseName
        {
            get
            {
                // Strips one leading "@" or "?", so "@id" gives "id". A null name throws.
                if (ParameterName.StartsWith("@") || ParameterName.StartsWith("?"))
                {
                    return ParameterName.Substring(1);
                }
                return ParameterName;
            }
        }

        public override DbType DbType
        {
            get { return dbType; }
            set
            {
                dbType = value;
                inferType = false;
            }
        }

        public override ParameterDirection Direction
        {
            get { return direction; }
            set { direction = value; }
        }

        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get { return paramName; }
            set
            {
                // The collection is told the old and new names before the new name is stored.
                if (Collection != null)
                {
                    Collection.ParameterNameChanged(this, paramName, value);
                }
                paramName = value;
            }
        }

        public byte Precision { get; set; }

        public byte Scale { get; set; }

        public override int Size
        {
            get { return size; }
            set { size = value; }
        }

        public override string SourceColumn
        {
            get { return sourceColumn; }
            set { sourceColumn = value; }
        }

        public override DataRowVersion SourceVersion
        {
            get { return sourceVersion; }
            set { sourceVersion = value; }
        }

        public override object Value
        {
            get { return paramValue; }
            set
            {
                paramValue = value;
                // byte[] and string overwrite Size with their length ("abc" gives 3). Other values
                // keep the previous Size.
                var ba = value as byte[];
                var str = value as string;
                if (ba != null)
                {
                    size = ba.Length;
                }
                else if (str != null)
                {
                    size = str.Length;
                }
                if (inferType)
                {
                    SetTypeFromValue();
                }
            }
        }

        public IList PossibleValues { get; internal set; }

        public N3Parameter Clone()
        {
            // Copies the inference flag after construction. Size is recomputed only for byte[] and
            // string values. IsNullable, Precision, Scale, Encoding, PossibleValues and Collection
            // are not carried over.
            return new N3Parameter(paramName, dbType, direction, sourceColumn, sourceVersion, paramValue)
            {
                inferType = inferType
            };
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion
    }
}
