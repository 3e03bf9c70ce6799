/*
 * Declares Shop.Data.CustomerDao, whose GetAll method always returns null.
 */
using System;

namespace Shop.Data
{
	public class CustomerDao
	{
		public object GetAll() => null;
	}
}
