/*
 * Converts between the data model and XML laid out as tables, table, item and column elements. The
 * export methods read records through Users and Products and concatenate one CDATA column per
 * field. The import methods parse the request with XmlDocument and create records through
 * Users.PutUser and Order.PutOrder for items that have no external ID yet. They return a map from
 * the request's IDs to IDs read back from the created objects. GetCalculateOrderXml reprices order
 * lines from product list prices. The class has no fields, so its methods share no state and can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using AdventureWorksDataModel;

namespace AdventureWorksConnector
{
    /// <summary>
    /// Because there are no fields, the new instance the connector creates per request carries
    /// nothing over between calls.
    /// </summary>
    public class DataHandler
    {
        #region Methods

        /// <summary>
        /// Returns a tables element with no content.
        /// </summary>
        public string GetPingXml()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><tables></tables>";
        }

        public string GetUsersXml()
        {
            // The response is built by plain string concatenation, so each value is placed inside
            // CDATA exactly as its ToString gives it.
            string returnString = "<?xml version=\"1.0\" encoding=\"utf-8\"?><tables><table tableName=\"AccessUser\">";

            // Caps the users read at 1000; users without an email are dropped after the cap, so
            // fewer than 1000 items can be written.
            var users = Users.GetUsers().Take(1000);

            foreach (var buyer in users)
            {
                // First() below relies on this check; a user with no email address is left out of
                // the export entirely.
                if (buyer.EmailAddresses.Count > 0)
                {
                    var email = buyer.EmailAddresses.First().EmailAddress1;

                    // The user name prefers a non-empty Employee.LoginID, falling back to the
                    // first email, while the email column always keeps the first email address.
                    if (buyer.Employee != null && !String.IsNullOrEmpty(buyer.Employee.LoginID))
                    {
                        email = buyer.Employee.LoginID;
                    }

                    returnString += "<item table=\"AccessUser\">";
                    returnString += String.Format("<column columnName=\"AccessUserExternalID\"><![CDATA[{0}]]></column>", buyer.BusinessEntityID);
                    returnString += String.Format("<column columnName=\"AccessUserUserName\"><![CDATA[{0}]]></column>", email);
                    returnString += String.Format("<column columnName=\"AccessUserName\"><![CDATA[{0} {1}]]></column>", buyer.FirstName, buyer.LastName);
                    returnString += String.Format("<column columnName=\"AccessUserFirstName\"><![CDATA[{0}]]></column>", buyer.FirstName);
                    returnString += String.Format("<column columnName=\"AccessUserLastName\"><![CDATA[{0}]]></column>", buyer.LastName);

                    // A new random 32-character hexadecimal string is generated for each user on
                    // every call, so repeated exports never repeat a password.
                    returnString += String.Format("<column columnName=\"AccessUserPassword\"><![CDATA[{0}]]></column>", RandomNumberGenerator.GetHexString(32));

                    returnString += String.Format("<column columnName=\"AccessUserEmail\"><![CDATA[{0}]]></column>", buyer.EmailAddresses.First().EmailAddress1);

                    if (buyer.PersonPhones.Count > 0)
                    {
                        returnString += String.Format("<column columnName=\"AccessUserPhone\"><![CDATA[{0}]]></column>", buyer.PersonPhones.First().PhoneNumber);
                    }
                    else
                    {
                        // With no phone on record, the column is sent with isNull instead of being
                        // omitted.
                        returnString += String.Format("<column columnName=\"AccessUserPhone\" isNull=\"true\" />");
                    }

                    returnString += "</item>";
                }
            }

            returnString += "</table>";
            returnString += "</tables>";

            return returnString;
        }

        public string GetProductsXml()
        {
            string returnString = "<?xml version=\"1.0\" encoding=\"utf-8\"?><tables>";

            // Groups
            returnString += "<table tableName=\"EcomGroups\">";

            // Each top-level category is written first with a null ParentGroups, followed directly
            // by items for its subcategories.
            var groups = Products.GetGroups();

            foreach (var group in groups)
            {
                returnString += "<item table=\"EcomGroups\">";
                returnString += String.Format("<column columnName=\"GroupID\"><![CDATA[{0}]]></column>", group.ProductCategoryID);
                returnString += String.Format("<column columnName=\"GroupName\"><![CDATA[{0}]]></column>", group.Name);
                returnString += String.Format("<column columnName=\"ParentGroups\" isNull=\"true\" />");

                returnString += "</item>";

                foreach (var subgroup in group.ProductSubcategories)
                {
                    returnString += "<item table=\"EcomGroups\">";
                    // Subcategory items carry an empty GroupID and put the parent category ID in
                    // double quotes inside ParentGroups.
                    returnString += String.Format("<column columnName=\"GroupID\"><![CDATA[]]></column>");
                    returnString += String.Format("<column columnName=\"GroupName\"><![CDATA[{0}]]></column>", subgroup.Name);
                    returnString += String.Format("<column columnName=\"ParentGroups\"><![CDATA[\"{0}\"]]></column>", subgroup.ProductCategoryID);

                    returnString += "</item>";
                }
            }

            returnString += "</table>";

            // Products
            returnString += "<table tableName=\"EcomProducts\">";

            var products = Products.GetProducts();

            foreach (var product in products)
            {
                returnString += "<item table=\"EcomProducts\">";
                returnString += String.Format("<column columnName=\"ProductID\"><![CDATA[{0}]]></column>", product.ProductID);
                returnString += String.Format("<column columnName=\"ProductNumber\"><![CDATA[{0}]]></column>", product.ProductNumber);
                returnString += String.Format("<column columnName=\"ProductName\"><![CDATA[{0}]]></column>", product.Name);

                if (product.ProductSubcategory != null)
                {
                    // Groups holds the subcategory name wrapped in double quotes, or an isNull
                    // column when the product has no subcategory.
                    returnString += String.Format("<column columnName=\"Groups\"><![CDATA[\"{0}\"]]></column>", product.ProductSubcategory.Name);
                }
                else
                {
                    returnString += String.Format("<column columnName=\"Groups\" isNull=\"true\" />");
                }

                // Price and stock are formatted with the current culture, so the decimal separator
                // of ListPrice follows the machine's settings; ProductStock takes
                // SafetyStockLevel.
                returnString += String.Format("<column columnName=\"ProductPrice\"><![CDATA[{0}]]></column>", product.ListPrice);
                returnString += String.Format("<column columnName=\"ProductStock\"><![CDATA[{0}]]></column>", product.SafetyStockLevel);

                if (product.Weight.HasValue)
                {
                    returnString += String.Format("<column columnName=\"ProductWeight\"><![CDATA[{0}]]></column>", product.Weight);
                }
                else
                {
                    returnString += String.Format("<column columnName=\"ProductWeight\" isNull=\"true\" />");
                }

                returnString += "</item>";
            }

            returnString += "</table>";
            returnString += "</tables>";

            return returnString;
        }

        /// <summary>
        /// LoadXml throws on malformed XML before any user is created.
        /// </summary>
        public string GetPutUsersXml(string request)
        {
            XmlDocument input = new XmlDocument();
            input.LoadXml(request);

            Dictionary<string, string> createdUsers = new Dictionary<string, string>();

            // Selects every AccessUser item anywhere in the document, whatever its nesting.
            foreach (XmlNode user in input.SelectNodes("//item [@table='AccessUser']"))
            {
                // Only items with an empty external ID are created; items that already carry one
                // are skipped. Each column read in this block must exist, because a missing one
                // makes SelectSingleNode return null and the InnerText access throws.
                if (String.IsNullOrEmpty(user.SelectSingleNode("column [@columnName='AccessUserExternalID']").InnerText))
                {
                    Person person = new Person();
                    person.FirstName = user.SelectSingleNode("column [@columnName='AccessUserFirstName']").InnerText;
                    person.LastName = user.SelectSingleNode("column [@columnName='AccessUserLastName']").InnerText;
                    person.MiddleName = user.SelectSingleNode("column [@columnName='AccessUserMiddleName']").InnerText;

                    EmailAddress email = new EmailAddress();
                    email.EmailAddress1 = user.SelectSingleNode("column [@columnName='AccessUserEmail']").InnerText;
                    email.rowguid = Guid.NewGuid();
                    email.ModifiedDate = DateTime.Now;
                    person.EmailAddresses.Add(email);

                    // Fields not supplied by the request get fixed values here.
                    person.PersonType = "IN";
                    person.NameStyle = false;
                    person.EmailPromotion = 0;
                    person.rowguid = Guid.NewGuid();
                    person.ModifiedDate = DateTime.Now;

                    // BusinessEntityID is read only after this call, so the map holds whatever
                    // value the person has once PutUser returns.
                    Users.PutUser(person);

                    // A repeated AccessUserID still creates a second person, but only the first
                    // mapping is kept; two items with ID 7 give two persons and one user element.
                    if (!createdUsers.ContainsKey(user.SelectSingleNode("column [@columnName='AccessUserID']").InnerText))
                    {
                        createdUsers.Add(user.SelectSingleNode("column [@columnName='AccessUserID']").InnerText, person.BusinessEntityID.ToString());
                    }
                }
            }

            // Each map entry becomes one user element; when nothing was created the result is an
            // empty createdUsers element.
            string createdUsersXml = "<createdUsers>";
            foreach (KeyValuePair<string, string> item in createdUsers)
            {
                createdUsersXml += "<user>";
                createdUsersXml += String.Format("<userID>{0}</userID>", item.Key);
                createdUsersXml += String.Format("<externalUserID>{0}</externalUserID>", item.Value);
                createdUsersXml += "</user>";
            }
            createdUsersXml += "</createdUsers>";
            return createdUsersXml;
        }

        public string GetPutOrdersXml(string request)
        {
            XmlDocument input = new XmlDocument();
            input.LoadXml(request);

            // These lookups run once per request, even if no order ends up being created; First()
            // throws when GetUsers yields nothing.
            var defaultCustomerID = Users.GetUsers().First().BusinessEntityID;
            var billToAddressID = Order.GetBillToAddressID();
            var shipMethodID = Order.GetShipMethodID();
            var specialOfferID = Order.GetSpecialOfferID();

            Dictionary<string, string> createdOrders = new Dictionary<string, string>();

            foreach (XmlNode order in input.SelectNodes("//item [@table='EcomOrders']"))
            {
                // Only orders without an integration ID are created; orders that already have one
                // are left alone.
                if (String.IsNullOrEmpty(order.SelectSingleNode("column [@columnName='OrderIntegrationOrderID']").InnerText))
                {
                    SalesOrderHeader salesOrderHeader = new SalesOrderHeader();
                    salesOrderHeader.RevisionNumber = 5;

                    var orderDate = DateTime.Now;
                    // A failed TryParse overwrites orderDate with DateTime.MinValue, which is why
                    // the else branch sets the current time again.
                    if (DateTime.TryParse(order.SelectSingleNode("column [@columnName='OrderDate']").InnerText, out orderDate))
                    {
                        salesOrderHeader.OrderDate = orderDate;
                    }
                    else
                    {
                        salesOrderHeader.OrderDate = DateTime.Now;
                    }

                    // The due date is the same as the order date.
                    salesOrderHeader.DueDate = salesOrderHeader.OrderDate;
                    salesOrderHeader.Status = 3;
                    salesOrderHeader.OnlineOrderFlag = false;
                    // Decimal.Parse uses the current culture and throws on empty or invalid text,
                    // so "12.50" and "12,50" parse differently depending on the machine.
                    salesOrderHeader.SubTotal = Decimal.Parse(order.SelectSingleNode("column [@columnName='OrderTotalPrice']").InnerText);
                    salesOrderHeader.TaxAmt = Decimal.Parse(order.SelectSingleNode("column [@columnName='OrderPriceVAT']").InnerText);
                    salesOrderHeader.Freight = Decimal.Parse(order.SelectSingleNode("column [@columnName='OrderShippingFeeWithVAT']").InnerText);

                    // Default to first user
                    salesOrderHeader.CustomerID = defaultCustomerID;

                    // Check if we got an external user Id
                    var externalUserId = order.SelectSingleNode("column [@columnName='OrderCustomerAccessUserExternalId']").InnerText;
                    // The customer is replaced only when the value is numeric and matches an
                    // existing BusinessEntityID; "abc", or "42" with no person 42, keeps the
                    // default.
                    var parsedID = 0;
                    if (!String.IsNullOrEmpty(externalUserId) && Int32.TryParse(externalUserId, out parsedID)) 
                    {
                        // Try to find the user if there was 
                        Person existingUser = Users.GetUsers().FirstOrDefault(u => u.BusinessEntityID == parsedID);
                        if (existingUser != null) {
                            salesOrderHeader.CustomerID = existingUser.BusinessEntityID;
                        }
                    }

                    salesOrderHeader.BillToAddressID = billToAddressID;
                    // The shipping address reuses the billing address ID.
                    salesOrderHeader.ShipToAddressID = billToAddressID;
                    salesOrderHeader.ShipMethodID = shipMethodID;
                    salesOrderHeader.rowguid = Guid.NewGuid();
                    salesOrderHeader.ModifiedDate = DateTime.Now;

                    // Every EcomOrderLines item in the whole document is scanned for each order
                    // and matched by exact string equality of OrderLineOrderID against this
                    // order's OrderID.
                    foreach (XmlNode orderLine in input.SelectNodes("//item [@table='EcomOrderLines']"))
                    {
                        var productID = 0;
                        if (orderLine.SelectSingleNode("column [@columnName='OrderLineOrderID']").InnerText == order.SelectSingleNode("column [@columnName='OrderID']").InnerText)
                        {
                            // Lines whose product ID is not an integer are dropped silently, and
                            // the order is still saved without them.
                            if (Int32.TryParse(orderLine.SelectSingleNode("column [@columnName='OrderLineProductID']").InnerText, out productID))
                            {
                                SalesOrderDetail detail = new SalesOrderDetail();
                                // Int16.Parse throws for quantities above 32767 or for non-numeric
                                // text.
                                detail.OrderQty = Int16.Parse(orderLine.SelectSingleNode("column [@columnName='OrderLineQuantity']").InnerText);
                                detail.ProductID = productID;
                                detail.SpecialOfferID = specialOfferID;
                                // The unit price taken is the one with VAT, with no discount
                                // applied.
                                detail.UnitPrice = Decimal.Parse(orderLine.SelectSingleNode("column [@columnName='OrderLineUnitPriceWithVAT']").InnerText);
                                detail.UnitPriceDiscount = Decimal.Zero;
                                detail.rowguid = Guid.NewGuid();
                                detail.ModifiedDate = DateTime.Now;

                                salesOrderHeader.SalesOrderDetails.Add(detail);
                            }
                        }
                    }

                    // SalesOrderID is read after this call, as with the users above.
                    Order.PutOrder(salesOrderHeader);

                    // A duplicated OrderID creates another order, but only the first mapping is
                    // returned.
                    if (!createdOrders.ContainsKey(order.SelectSingleNode("column [@columnName='OrderID']").InnerText))
                    {
                        createdOrders.Add(order.SelectSingleNode("column [@columnName='OrderID']").InnerText, salesOrderHeader.SalesOrderID.ToString());
                    }
                }
            }

            string createdOrdersXml = "<createdOrders>";
            foreach (KeyValuePair<string, string> item in createdOrders)
            {
                createdOrdersXml += "<order>";
                createdOrdersXml += String.Format("<OrderID>{0}</OrderID>", item.Key);
                createdOrdersXml += String.Format("<externalOrderID>{0}</externalOrderID>", item.Value);
                createdOrdersXml += "</order>";
            }
            createdOrdersXml += "</createdOrders>";
            return createdOrdersXml;
        }

        public string GetCalculateOrderXml(string request)
        {
            XmlDocument input = new XmlDocument();
            input.LoadXml(request);

            // Set the correct total
            double orderTotalPriceWithoutVat = 0;
            // Fetched once, then searched for each line.
            IEnumerable<Product> products = Products.GetProducts();

            string returnOrderLines = "<table tableName=\"EcomOrderLines\">";
            foreach (XmlNode orderLine in input.SelectNodes("//OrderLine"))
            {
                double quantity = 0;
                double linePriceWithoutVAT = 0;

                // If parsing fails the price stays 0; for lines with no matching product this
                // request value is what gets sent back.
                double.TryParse(orderLine.SelectSingleNode("column [@columnName='OrderLinePriceWithoutVAT']").InnerText, out linePriceWithoutVAT);
                // The unit price starts equal to the whole line price, not divided by quantity,
                // and keeps that value when no product matches.
                double unitPriceWithoutVAT = linePriceWithoutVAT;
                // The OrderLineProductID column is compared with ProductNumber, not ProductID.
                var productNumber = orderLine.SelectSingleNode("column [@columnName='OrderLineProductID']").InnerText;

                if (!String.IsNullOrEmpty(productNumber))
                {
                    Product existingProduct = products.FirstOrDefault(p => p.ProductNumber == productNumber);
                    if (existingProduct != null)
                    {
                        // An unreadable quantity counts as 1, but only when the product matched;
                        // otherwise quantity stays 0.
                        if (!double.TryParse(orderLine.SelectSingleNode("column [@columnName='OrderLineQuantity']").InnerText, out quantity))
                        {
                            quantity = 1;
                        }

                        // Prices are 90% of list price: ListPrice 100 with quantity 3 gives a line
                        // price of 270 and a unit price of 90.
                        linePriceWithoutVAT = (double)existingProduct.ListPrice * quantity * 0.9;
                        unitPriceWithoutVAT = (double)existingProduct.ListPrice * 0.9;
                    }
                }


                orderTotalPriceWithoutVat += linePriceWithoutVAT;

                returnOrderLines += "<item table=\"EcomOrderLines\">";
                returnOrderLines += String.Format("<column columnName=\"OrderLineProductNumber\"><![CDATA[{0}]]></column>", productNumber);
                returnOrderLines += String.Format("<column columnName=\"OrderLineProductVariantID\"><![CDATA[{0}]]></column>", "");
                returnOrderLines += String.Format("<column columnName=\"OrderLineID\"><![CDATA[{0}]]></column>", orderLine.SelectSingleNode("column [@columnName='OrderLineID']").InnerText);
                // Unmatched lines report quantity 0 here even if the request gave a quantity.
                returnOrderLines += String.Format("<column columnName=\"OrderLineQuantity\"><![CDATA[{0}]]></column>", quantity);
                returnOrderLines += String.Format("<column columnName=\"OrderLineType\"><![CDATA[{0}]]></column>", 0);
                returnOrderLines += String.Format("<column columnName=\"OrderLinePriceWithoutVAT\"><![CDATA[{0}]]></column>", linePriceWithoutVAT);
                returnOrderLines += String.Format("<column columnName=\"OrderLineUnitPriceWithoutVAT\"><![CDATA[{0}]]></column>", unitPriceWithoutVAT);
                // The with-VAT columns repeat the without-VAT values, and every VAT amount and
                // percent is 0.
                returnOrderLines += String.Format("<column columnName=\"OrderLinePriceWithVAT\"><![CDATA[{0}]]></column>", linePriceWithoutVAT);
                returnOrderLines += String.Format("<column columnName=\"OrderLineUnitPriceWithVAT\"><![CDATA[{0}]]></column>", unitPriceWithoutVAT);
                returnOrderLines += String.Format("<column columnName=\"OrderLinePriceVAT\"><![CDATA[{0}]]></column>", 0);
                returnOrderLines += String.Format("<column columnName=\"OrderLineUnitPriceVAT\"><![CDATA[{0}]]></column>", 0);
                returnOrderLines += String.Format("<column columnName=\"OrderLinePriceVATPercent\"><![CDATA[{0}]]></column>", 0);
                returnOrderLines += String.Format("<column columnName=\"OrderLineUnitPriceVATPercent\"><![CDATA[{0}]]></column>", 0);

                returnOrderLines += "</item>";
            }
            returnOrderLines += "</table>";

            // Unlike the export methods, this response has no XML declaration.
            string returnString = "<tables>";
            returnString += "<table tableName=\"EcomOrders\">";
            returnString += "<item table=\"EcomOrders\">";
            // The // search returns the first matching column anywhere in the document, and both
            // columns must exist or InnerText throws.
            returnString += String.Format("<column columnName=\"OrderCreated\"><![CDATA[{0}]]></column>", input.SelectSingleNode("//column [@columnName='CreateOrder']").InnerText);
            returnString += String.Format("<column columnName=\"OrderID\"><![CDATA[{0}]]></column>", input.SelectSingleNode("//column [@columnName='OrderID']").InnerText);
            // Both totals are the same double, formatted with the current culture.
            returnString += String.Format("<column columnName=\"OrderPriceWithVAT\"><![CDATA[{0}]]></column>", orderTotalPriceWithoutVat);
            returnString += String.Format("<column columnName=\"OrderPriceWithoutVAT\"><![CDATA[{0}]]></column>", orderTotalPriceWithoutVat);
            returnString += String.Format("<column columnName=\"OrderPriceVAT\"><![CDATA[{0}]]></column>", 0);
            returnString += String.Format("<column columnName=\"OrderSalesDiscount\"><![CDATA[{0}]]></column>", 0);
            returnString += String.Format("<column columnName=\"OrderShippingFee\"><![CDATA[{0}]]></column>", 0);
            returnString += "</item>";
            returnString += "</table>";
            returnString += returnOrderLines;
            returnString += "</tables>";
            return returnString;
        }

        #endregion
    }
}
