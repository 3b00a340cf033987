/*
 * Reads all product categories with their subcategories, and all products with their subcategory,
 * each sorted by ID and loaded into lists before the context closes.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace AdventureWorksDataModel
{
    public static class Products
    {
        public static List<ProductCategory> GetGroups()
        {
            using (var context = new AdventureWorksContext())
            {
                // Include fills each category's subcategories; this query does not set their order
                // within a category.
                return context.ProductCategories.Include(c => c.ProductSubcategories).OrderBy(c => c.ProductCategoryID).ToList();
            }
        }

        public static List<Product> GetProducts()
        {
            using (var context = new AdventureWorksContext())
            {
                return context.Products.Include(p => p.ProductSubcategory).OrderBy(p => p.ProductID).ToList();
            }
        }
    }
}
