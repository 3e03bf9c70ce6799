/*
 * Declares an Archive CustomerDao and a Shop.Data Customer, in two namespaces.
 */
namespace Archive
{
	public class CustomerDao
	{
		public object GetAll() => null;
	}
}
namespace Shop.Data
{
	public class Customer
	{
	}
}
