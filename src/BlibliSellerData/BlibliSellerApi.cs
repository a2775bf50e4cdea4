/*
 * These are the response shapes of the seller API, which GetApi reads with Newtonsoft. Each Info
 * type wraps its payload in Data. Products and orders carry nested images, prices, items and
 * payment, and SellerToken holds the chat token. Produk is a flat product with every field as a
 * string.
 */
using System.Collections.Generic;

namespace BlibliSellerData
{
    /// <summary>
    /// A product as the CRM gets it.
    /// </summary>
    public class Produk
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Price and Stock are strings here, while ProductPrice.Offered is a decimal and
        /// ProductData.Stock is an int, so filling a Produk needs a conversion.
        /// </summary>
        public string Price { get; set; }
        public string Stock { get; set; }
        public string Notes { get; set; }
    }

    public class ProductInfo
    {
        public ProductData Data { get; set; }
    }

    public class ProductData
    {
        public string Name { get; set; }
        public ProductImage[] Images { get; set; }
        public string Url { get; set; }
        public ProductPrice Price { get; set; }
        public int Stock { get; set; }
        public string UniqueSellingPoint { get; set; }
    }

    public class ProductImage
    {
        public string Full { get; set; }
    }

    public class ProductPrice
    {
        public decimal Offered { get; set; }
    }

    public class InvoiceInfo
    {
        public InvoiceData Data { get; set; }
    }

    public class InvoiceData
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public List<InvoiceItem> Items { get; set; }
        public InvoicePayment Payment { get; set; }
    }

    public class InvoiceItem
    {
        public string Sku { get; set; }
        public InvoiceProduct Product { get; set; }
    }

    public class InvoiceProduct
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public string Price { get; set; }
        public string Image { get; set; }
        public string UrlName { get; set; }
    }

    public class InvoicePayment
    {
        /// <summary>
        /// Payment amounts arrive as strings and are kept unparsed.
        /// </summary>
        public string TotalAmount { get; set; }
        public string ShippingDiscount { get; set; }
        public string OriginalPlatformFee { get; set; }
        public string OriginalTotalShippingCostAmount { get; set; }
    }

    public class SellerInfo
    {
        public SellerData Data { get; set; }
    }

    public class SellerData
    {
        public string Name { get; set; }
    }

    public class SellerToken
    {
        /// <summary>
        /// This stays lower-case to match the JSON key. LoginSeller sends it as the cred of the
        /// websocket auth frame.
        /// </summary>
        public string token { get; set; }
    }
}
