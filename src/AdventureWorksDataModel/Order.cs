/*
 * Helpers for writing sales orders, each opening and disposing its own context. Three return the
 * smallest ID in a lookup table, and one saves a complete order header together with its lines.
 */
using System.Linq;

namespace AdventureWorksDataModel
{
    public static class Order
    {
        public static int GetBillToAddressID()
        {
            using (var context = new AdventureWorksContext())
            {
                // Takes the lowest ID; First throws InvalidOperationException when the table has
                // no rows.
                return context.Addresses.OrderBy(a => a.AddressID).First().AddressID;
            }
        }

        public static int GetShipMethodID()
        {
            using (var context = new AdventureWorksContext())
            {
                return context.ShipMethods.OrderBy(s => s.ShipMethodID).First().ShipMethodID;
            }
        }

        public static int GetSpecialOfferID()
        {
            using (var context = new AdventureWorksContext())
            {
                return context.SpecialOffers.OrderBy(s => s.SpecialOfferID).First().SpecialOfferID;
            }
        }

        public static void PutOrder(SalesOrderHeader salesOrderHeader)
        {
            using (var context = new AdventureWorksContext())
            {
                context.SalesOrderHeaders.Add(salesOrderHeader);
                // The header and any lines in its SalesOrderDetails go in with this one save.
                context.SaveChanges();
            }
        }
    }
}
