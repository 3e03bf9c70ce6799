<form runat="server">
<asp:ObjectDataSource ID="Customers" runat="server"
    TypeName="Shop.Data.CustomerDao"
    SelectMethod="GetAll" DataObjectTypeName="Shop.Data.Customer">
</asp:ObjectDataSource>
<asp:ObjectDataSource ID="Orders" runat="server" TypeName="Shop.Orders.OrderDao" UpdateMethod="UpdateOrder" />
<asp:ObjectDataSource ID="Empty" runat="server" SelectMethod="GetAll" />
</form>
