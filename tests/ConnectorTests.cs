/*
 * xUnit tests that send XML requests through the connector's ProcessRequest and check the XML
 * answers; for writes they also read the saved rows back through the data model. Answers are
 * searched as item elements that hold column elements keyed by a columnName attribute. The user
 * and order tests add rows to the shared database on every run, so their checks look only at the
 * rows their own request created.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using AdventureWorksDataModel;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace AdventureWorksConnector.Tests
{
    // Runs against the database that .ci/run loads from src/AdventureWorksDataModel/schema.sql.
    public class ConnectorTests
    {
        /// <summary>
        /// Parses the answer as XML, so a test fails at once if the connector answers with text
        /// that is not a well-formed document.
        /// </summary>
        static XDocument Ask(string request) =>
            XDocument.Parse(new AdventureWorksConnector().ProcessRequest(request));

        /// <summary>
        /// Finds the one item whose named column has the given text. Returns null when none match
        /// and throws when more than one does; items lacking the column are skipped through the
        /// null check.
        /// </summary>
        static XElement Item(XDocument answer, string column, string value) =>
            answer.Descendants("item").SingleOrDefault(i => Column(i, column)?.Value == value);

        /// <summary>
        /// Same lookup for a column inside one item; returns null when the item has no such column.
        /// </summary>
        static XElement Column(XElement item, string name) =>
            item.Elements("column").SingleOrDefault(c => (string)c.Attribute("columnName") == name);

        static string Col(string name, string value) => $"<column columnName=\"{name}\">{value}</column>";

        /// <summary>
        /// Builds one order row with a fixed date and prices; an empty integrationId marks the
        /// order as new, as the put-order test expects.
        /// </summary>
        static string OrderItem(string id, string integrationId, string customerId) =>
            "<item table=\"EcomOrders\">" + Col("OrderID", id) + Col("OrderIntegrationOrderID", integrationId) +
            Col("OrderDate", "2026-12-20 10:30:00") + Col("OrderTotalPrice", "34.99") + Col("OrderPriceVAT", "0") +
            Col("OrderShippingFeeWithVAT", "5") + Col("OrderCustomerAccessUserExternalId", customerId) + "</item>";

        /// <summary>
        /// Every line is for product 4, two units at 34.99 each, linked to its order by the order
        /// ID text.
        /// </summary>
        static string OrderLine(string orderId) =>
            "<item table=\"EcomOrderLines\">" + Col("OrderLineOrderID", orderId) + Col("OrderLineProductID", "4") +
            Col("OrderLineQuantity", "2") + Col("OrderLinePriceWithVAT", "69.98") + Col("OrderLineUnitPriceWithVAT", "34.99") + "</item>";

        /// <summary>
        /// Reads the database ID the connector reports under externalOrderID for the given OrderID,
        /// then loads that header with its lines, so the checks see what was really stored.
        /// </summary>
        static SalesOrderHeader SavedOrder(XDocument answer, string orderId)
        {
            var id = int.Parse(answer.Descendants("order").Single(o => o.Element("OrderID").Value == orderId).Element("externalOrderID").Value);
            using (var context = new AdventureWorksContext())
            {
                return context.SalesOrderHeaders.Include(h => h.SalesOrderDetails).Single(h => h.SalesOrderID == id);
            }
        }

        static string CalcLine(string id, string productNumber, string quantity, string price) =>
            "<OrderLine>" + Col("OrderLineID", id) + Col("OrderLineProductID", productNumber) +
            Col("OrderLineQuantity", quantity) + Col("OrderLinePriceWithoutVAT", price) + "</OrderLine>";

        /// <summary>
        /// Wraps the lines in a single order ORDER1 with CreateOrder False; the answer holds one
        /// item for the order and one for each line.
        /// </summary>
        static XDocument Calculate(params string[] lines) =>
            Ask("<CalculateOrder><Order>" + Col("OrderID", "ORDER1") + Col("CreateOrder", "False") + string.Concat(lines) + "</Order></CalculateOrder>");

        /// <summary>
        /// Reads a line total as a double; fails with an exception when the line is absent from the
        /// answer.
        /// </summary>
        static double Price(XDocument answer, string lineId) =>
            double.Parse(Column(Item(answer, "OrderLineID", lineId), "OrderLinePriceWithoutVAT").Value);

        [Fact]
        public void GetUsersAnswersPeopleWithEmail()
        {
            var answer = Ask("<Users type=\"all\"/>");
            var terri = Item(answer, "AccessUserExternalID", "2");

            Assert.Equal("terri0@adventure-works.com", Column(terri, "AccessUserUserName").Value);
            Assert.Equal("Terri Duffy", Column(terri, "AccessUserName").Value);
            // Checks only that two people get different passwords, not what the passwords are.
            Assert.NotEqual(Column(Item(answer, "AccessUserExternalID", "1"), "AccessUserPassword").Value, Column(terri, "AccessUserPassword").Value);
        }

        [Fact]
        public void GetUsersLeavesOutNoEmailUsesLoginAndMarksMissingPhone()
        {
            var answer = Ask("<Users type=\"all\"/>");
            var ken = Item(answer, "AccessUserExternalID", "1");

            // Person 3 has no email address, so the answer must not list that person at all.
            Assert.Null(Item(answer, "AccessUserExternalID", "3"));
            // When a person has an employee row, the user name is the login ID, while the email
            // still comes from the email table.
            Assert.Equal("adventure-works\\ken0", Column(ken, "AccessUserUserName").Value);
            Assert.Equal("ken0@adventure-works.com", Column(ken, "AccessUserEmail").Value);
            Assert.Equal("697-555-0142", Column(ken, "AccessUserPhone").Value);
            // A missing phone is sent as a column marked isNull rather than left out.
            Assert.Equal("true", (string)Column(Item(answer, "AccessUserExternalID", "2"), "AccessUserPhone").Attribute("isNull"));
        }

        [Fact]
        public void GetProductsAnswersGroupsAndProducts()
        {
            var answer = Ask("<Products type=\"all\"/>");
            var product = Item(answer, "ProductNumber", "BK-M82S-38");

            Assert.Equal("Bikes", Column(Item(answer, "GroupID", "1"), "GroupName").Value);
            // Group references are quoted values: a subcategory names its category by ID, and a
            // product names its subcategory by name.
            Assert.Equal("\"1\"", Column(Item(answer, "GroupName", "Mountain Bikes"), "ParentGroups").Value);
            Assert.Equal("\"Mountain Bikes\"", Column(product, "Groups").Value);
            Assert.Equal(3399.99m, decimal.Parse(Column(product, "ProductPrice").Value));
            Assert.Equal(20.35m, decimal.Parse(Column(product, "ProductWeight").Value));
        }

        [Fact]
        public void GetProductsMarksMissingWeightAndSubcategory()
        {
            var answer = Ask("<Products type=\"all\"/>");

            Assert.Equal("true", (string)Column(Item(answer, "ProductNumber", "HB-M918"), "ProductWeight").Attribute("isNull"));
            Assert.Equal("true", (string)Column(Item(answer, "ProductNumber", "HL-U509-R"), "Groups").Attribute("isNull"));
            // A top-level category has no parent, so its ParentGroups is marked null as well.
            Assert.Equal("true", (string)Column(Item(answer, "GroupID", "1"), "ParentGroups").Attribute("isNull"));
        }

        [Fact]
        public void PutUsersSavesNewUsersAndPassesOverKnownOnes()
        {
            // A fresh Guid keeps this address distinct from rows left by earlier runs.
            var email = Guid.NewGuid() + "@example.com";
            var answer = Ask("<PutEcomUsers><tables><table tableName=\"AccessUser\">" +
                "<item table=\"AccessUser\">" + Col("AccessUserID", "17") + Col("AccessUserExternalID", "") + Col("AccessUserFirstName", "Rob") +
                Col("AccessUserMiddleName", "T") + Col("AccessUserLastName", "Walters") + Col("AccessUserEmail", email) + "</item>" +
                "<item table=\"AccessUser\">" + Col("AccessUserID", "18") + Col("AccessUserExternalID", "2") + "</item>" +
                "</table></tables></PutEcomUsers>");

            // Only the user with an empty external ID is saved; the one that already carries
            // external ID 2 gets no user element in the answer.
            var user = answer.Root.Elements("user").Single();
            Assert.Equal("17", user.Element("userID").Value);
            // The externalUserID in the answer is the new person's BusinessEntityID in the
            // database.
            var saved = Users.GetUsers().Single(p => p.BusinessEntityID == int.Parse(user.Element("externalUserID").Value));
            Assert.Equal("Walters", saved.LastName);
            Assert.Equal(email, saved.EmailAddresses.Single().EmailAddress1);
        }

        [Fact]
        public void PutOrdersSavesNewOrdersAndPassesOverKnownOnes()
        {
            // ORDER41 already has integration ID 7 and is passed over; only ORDER42, for customer
            // 2, is saved with its line.
            var answer = Ask("<PutEcomOrders><tables><table tableName=\"EcomOrders\">" + OrderItem("ORDER42", "", "2") + OrderItem("ORDER41", "7", "") +
                "</table><table tableName=\"EcomOrderLines\">" + OrderLine("ORDER42") + OrderLine("ORDER41") + "</table></tables></PutEcomOrders>");

            Assert.Equal(new[] { "ORDER42" }, answer.Root.Elements("order").Select(o => o.Element("OrderID").Value));
            var saved = SavedOrder(answer, "ORDER42");
            Assert.Equal(2, saved.CustomerID);
            // The date text comes back with the same clock time and no time zone shift.
            Assert.Equal(new DateTime(2026, 12, 20, 10, 30, 0), saved.OrderDate);
            Assert.Equal(4, saved.SalesOrderDetails.Single().ProductID);
            Assert.Equal(34.99m, saved.SalesOrderDetails.Single().UnitPrice);
        }

        [Fact]
        public void PutOrdersGivesUnknownCustomerToFirstUser()
        {
            var answer = Ask("<PutEcomOrders><tables><table tableName=\"EcomOrders\">" + OrderItem("ORDER43", "", "999999") +
                "</table><table tableName=\"EcomOrderLines\">" + OrderLine("ORDER43") + "</table></tables></PutEcomOrders>");

            // Customer 999999 does not exist, so the order goes to the person with the lowest
            // BusinessEntityID, which is the first entry of the ID-sorted user list.
            Assert.Equal(Users.GetUsers().First().BusinessEntityID, SavedOrder(answer, "ORDER43").CustomerID);
        }

        [Fact]
        public void CalculateOrderPricesKnownProducts()
        {
            var answer = Calculate(CalcLine("L1", "BK-M82S-38", "2", "100"));

            // The line total is list price times quantity times 0.9, and the sent price of 100 is
            // ignored: 3399.99 times 2 is 6799.98, and times 0.9 gives 6119.982, compared to six
            // decimals.
            Assert.Equal(3399.99 * 2 * 0.9, Price(answer, "L1"), 6);
            Assert.Equal(3399.99 * 0.9, double.Parse(Column(Item(answer, "OrderLineID", "L1"), "OrderLineUnitPriceWithoutVAT").Value), 6);
            // With only one line, the order total equals that line's total.
            Assert.Equal(3399.99 * 2 * 0.9, double.Parse(Column(Item(answer, "OrderID", "ORDER1"), "OrderPriceWithVAT").Value), 6);
        }

        [Fact]
        public void CalculateOrderTakesQuantityOneAndKeepsPriceOfUnknownProduct()
        {
            // Quantity text that is not a number counts as 1, and a product number that is not
            // found keeps the price sent with its line.
            var answer = Calculate(CalcLine("L2", "HL-U509-R", "many", "0"), CalcLine("L3", "NO-SUCH", "3", "12.5"));

            Assert.Equal(34.99 * 0.9, Price(answer, "L2"), 6);
            Assert.Equal("1", Column(Item(answer, "OrderLineID", "L2"), "OrderLineQuantity").Value);
            Assert.Equal(12.5, Price(answer, "L3"), 6);
            // The order total is the sum of the lines: 34.99 times 0.9 is 31.491, plus 12.5 gives
            // 43.991.
            Assert.Equal(34.99 * 0.9 + 12.5, double.Parse(Column(Item(answer, "OrderID", "ORDER1"), "OrderPriceWithoutVAT").Value), 6);
        }

        [Fact]
        public void OtherRequestsComeBackAsTheyAre()
        {
            var connector = new AdventureWorksConnector();

            Assert.Equal("<Ping/>", connector.ProcessRequest("<Ping/>"));
            Assert.Equal("", connector.ProcessRequest(""));
            // Empty and null requests both give an empty string rather than an exception.
            Assert.Equal("", connector.ProcessRequest(null));
        }

        [Fact]
        public void PingAnswersEmptyTables()
        {
            // Calls DataHandler directly, without going through ProcessRequest.
            var answer = XDocument.Parse(new DataHandler().GetPingXml());

            Assert.Equal("tables", answer.Root.Name.LocalName);
            Assert.Empty(answer.Root.Nodes());
        }
    }
}
