using System;
using System.Dynamic;
using System.Linq.Expressions;


namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Exposes only an id; binding any dynamic member throws NotImplementedException.
	/// </summary>
	public class DynamicEntityObjectStub : IDynamicMetaObjectProvider
	{
		public string id { get; set; }
		#region IDynamicMetaObjectProvider Members

		DynamicMetaObject IDynamicMetaObjectProvider.GetMetaObject(Expression parameter)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
