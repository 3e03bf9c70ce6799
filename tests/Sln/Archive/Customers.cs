namespace Archive
{
	public class CustomerDao
	{
		public object GetAll() => null;
	}
}
