' Order data access in which GetOrders returns Nothing and UpdateOrder does nothing.
Namespace Shop.Orders
	Public Class OrderDao
		Public Function GetOrders() As Object
			Return Nothing
		End Function

		Public Sub UpdateOrder(ByVal id As Integer)
		End Sub
	End Class
End Namespace
