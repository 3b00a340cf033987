/*
 * Routes each incoming request string to one DataHandler method by searching it for a marker
 * substring, and returns that method's text unchanged as the response.
 */
using System;
using System.Linq;
using DynamicwebServiceClass;

namespace AdventureWorksConnector
{
    public class AdventureWorksConnector : Connector
    {
        #region ProcessRequest

        public override string ProcessRequest(string request)
        {
            // Null or empty requests skip every branch and get this empty string back.
            string returnString = string.Empty;

            DataHandler dataHandler = new DataHandler();

            if (!string.IsNullOrEmpty(request))
            {
                // Checks run in this order and the first substring hit wins, so a request
                // containing both "<Users" and "<Products" is answered with users only; matching
                // is case-sensitive and the marker counts anywhere in the text.
                if (request.Contains("<Users"))
                {
                    // Get users
                    returnString = dataHandler.GetUsersXml();
                }
                else if (request.Contains("<Products"))
                {
                    // Get products
                    returnString = dataHandler.GetProductsXml();
                }
                else if (request.Contains("<PutEcomUsers"))
                {
                    // Put users
                    returnString = dataHandler.GetPutUsersXml(request);
                }
                else if (request.Contains("<PutEcomOrders"))
                {
                    // Put orders
                    returnString = dataHandler.GetPutOrdersXml(request);
                }
                else if (request.Contains("<CalculateOrder"))
                {
                    // Calculate order
                    returnString = dataHandler.GetCalculateOrderXml(request);
                }
                else
                {
                    // Return the request no matter what it is
                    returnString = request;
                }
            }
            return returnString;

        }

        #endregion
    }
}
