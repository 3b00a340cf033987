/*
 * Entity classes for people, products and sales orders, mapped to tables by AdventureWorksContext.
 * A key is found by EF Core convention when a class has a property named after the class plus ID;
 * classes without one mark their key with [Key]. Relationships between the classes are set in the
 * context's model builder. Collection properties start as empty lists, so a new object can be
 * given children before it is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AdventureWorksDataModel
{
    public class Person
    {
        /// <summary>
        /// Needed because the name is not the class name plus ID, so convention would find no key.
        /// </summary>
        [Key]
        public int BusinessEntityID { get; set; }
        public string PersonType { get; set; }
        public bool NameStyle { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public int EmailPromotion { get; set; }
        public Guid rowguid { get; set; }
        public DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Filled only when a query includes it; saving a new person with items here also inserts
        /// the email rows, keyed to that person.
        /// </summary>
        public ICollection<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();
        public ICollection<PersonPhone> PersonPhones { get; set; } = new List<PersonPhone>();
        /// <summary>
        /// Null when the person has no employee row or when the query did not include it.
        /// </summary>
        public Employee Employee { get; set; }
    }

    public class EmailAddress
    {
        public int BusinessEntityID { get; set; }
        public int EmailAddressID { get; set; }
        /// <summary>
        /// C# does not allow a member to share its class's name, so the property has another name
        /// and is mapped to the EmailAddress column here.
        /// </summary>
        [Column("EmailAddress")]
        public string EmailAddress1 { get; set; }
        public Guid rowguid { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    public class PersonPhone
    {
        public int BusinessEntityID { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class Employee
    {
        /// <summary>
        /// Both the key and the foreign key to Person, as set in the context.
        /// </summary>
        [Key]
        public int BusinessEntityID { get; set; }
        public string LoginID { get; set; }
    }

    public class ProductCategory
    {
        public int ProductCategoryID { get; set; }
        public string Name { get; set; }
        public ICollection<ProductSubcategory> ProductSubcategories { get; set; } = new List<ProductSubcategory>();
    }

    public class ProductSubcategory
    {
        public int ProductSubcategoryID { get; set; }
        public int ProductCategoryID { get; set; }
        public string Name { get; set; }
    }

    public class Product
    {
        public int ProductID { get; set; }
        public string Name { get; set; }
        public string ProductNumber { get; set; }
        public short SafetyStockLevel { get; set; }
        public decimal ListPrice { get; set; }
        /// <summary>
        /// Null when the database holds no weight for the product.
        /// </summary>
        public decimal? Weight { get; set; }
        public int? ProductSubcategoryID { get; set; }
        public ProductSubcategory ProductSubcategory { get; set; }
    }

    public class SalesOrderHeader
    {
        /// <summary>
        /// Needed because the key name is not the class name plus ID.
        /// </summary>
        [Key]
        public int SalesOrderID { get; set; }
        public byte RevisionNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime DueDate { get; set; }
        public byte Status { get; set; }
        public bool OnlineOrderFlag { get; set; }
        public int CustomerID { get; set; }
        public int BillToAddressID { get; set; }
        public int ShipToAddressID { get; set; }
        public int ShipMethodID { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxAmt { get; set; }
        public decimal Freight { get; set; }
        public Guid rowguid { get; set; }
        public DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Saving a new header with lines here also inserts the lines, and their SalesOrderID is
        /// filled from the header's key as part of that save.
        /// </summary>
        public ICollection<SalesOrderDetail> SalesOrderDetails { get; set; } = new List<SalesOrderDetail>();
    }

    public class SalesOrderDetail
    {
        public int SalesOrderID { get; set; }
        [Key]
        public int SalesOrderDetailID { get; set; }
        public short OrderQty { get; set; }
        public int ProductID { get; set; }
        public int SpecialOfferID { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitPriceDiscount { get; set; }
        public Guid rowguid { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    public class Address
    {
        /// <summary>
        /// Only the key is mapped; the order helpers read just the lowest ID from this table.
        /// </summary>
        public int AddressID { get; set; }
    }

    public class ShipMethod
    {
        public int ShipMethodID { get; set; }
    }

    public class SpecialOffer
    {
        public int SpecialOfferID { get; set; }
    }
}
