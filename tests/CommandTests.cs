using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MyTextSelection.Tests
{
	public class CommandTests
	{
		/// <summary>
		/// A caret is the line, the column and an optional selection length; the expected output is
		/// the active file, the line of the caret and the selected text.
		/// </summary>
		[Theory]
		[InlineData("3 15 21", "CustomerDao.cs(1):")] // the selected type, not Archive's class of the same or a shorter name
		[InlineData("6 72 8", "OrderDao.vb(1):")] // a name without namespace
		[InlineData("3 10", "CustomerDao.cs(7): GetAll")] // caret inside a tag over several lines
		[InlineData("6 60", "OrderDao.vb(7): UpdateOrder")] // no SelectMethod, so UpdateMethod
		[InlineData("7 30", "Default.aspx(7):")] // no TypeName
		[InlineData("2 15 8", "OrderDao.vb(2): OrderDao", "ShopVb/OrderDao.vb")] // its open window stays as it was
		public void GoesToTheTypeAndMethod(string caret, string expected, string file = "Web/Default.aspx")
		{
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			string sln = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../Sln");
			VsHost.Host.Main(new[] { sln, file }.Concat(caret.Split(' ')).ToArray());
			Assert.Equal(expected, output.ToString().Trim());
		}
	}
}
