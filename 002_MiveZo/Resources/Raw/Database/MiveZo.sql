-- MiveZo.sql - schema and seed rows of the bundled database MiveZo.db.
--
-- Build MiveZo.db from this script (run in this folder, after deleting any old MiveZo.db):
-- python3 -c "import sqlite3; c=sqlite3.connect('MiveZo.db'); c.executescript(open('MiveZo.sql').read()); c.commit()"
--
-- DatabaseService copies MiveZo.db to the app's data folder on first start (only when no
-- database is there yet). The script holds:
--  * every table and column that the SQL in 001_MiveZoBLL/src and 002_MiveZo/src reads or
--    writes and that no code creates at run time;
--  * the tables the code creates at run time when missing but reports query before the
--    creating code has run (SM_SERVICES_TB, SM_POS_SERVICE_TAX_TB, SM_TRANSACTION_TB,
--    SM_TRANSACTION_SERVICE_TB, SM_POS_SERVICE_TAX_DESCRIPTION_TB, SM_CUSTOMER_ACCOUNT_TB), with
--    the same column definitions as the code;
--  * only the seed rows the code reads and has no way (or no timely way) to insert.
--    States, stock types and GST tax categories are seeded by the start's reference pass
--    (DatabaseSchemaEnsure), the default GST slabs by PosTaxBLL on first read.
--
-- Types: money, quantities and rates are REAL (aggregates such as SUM/COALESCE take the type of
-- the first row when read into a DataTable, so an INTEGER column would truncate later
-- fractions); ids, dates and codes are TEXT (ids are built in code as text and always quoted;
-- dates are text in the shop's CurrentDateFormat); flags, status values and event types are
-- INTEGER. Exception: SM_POS_PURCHASE_TRANSACTION_TB.Status holds the words 'Open'/'Cancel', so
-- it is TEXT. The "Reserved" columns are TEXT as the code writes them.
-- The code never runs ALTER TABLE, so a column missing here is never added later.
-- Not included on purpose: SM_CANCELED_TRANSACTION_TB and SM_POS_PURCHASE_DETAILS_TB, which the
-- code only deletes from, and only after checking that they exist (OldDataMaintenanceBLL); and
-- the tables the code creates before any use: SM_STOCK_TYPE_TB and SM_POS_STATE_INFO_TB (the
-- start's reference pass), SM_POS_LOG_TB (OldDataMaintenanceBLL), SM_POS_SUPPLIER_ACCOUNT_TB
-- (AccountsBLL).

------------------------------------------------------------------------------------------------
-- Settings and system
------------------------------------------------------------------------------------------------

-- One row, updated without WHERE by SettingsBLL.Save and by every shop-balance change; no code
-- inserts it.
CREATE TABLE SM_SETTINGS_TB (
  StudioName TEXT,
  CityOfStudio TEXT,
  StudioAddress TEXT,
  StudioEmail TEXT,
  StudioPhoneNo TEXT,
  PictureDirectory TEXT,
  CurrentBalance REAL,
  CurrencySymbol TEXT,
  CurrentDateFormat TEXT,
  PaymentMethod TEXT
);

-- One row (ByPassLogin, receipt footer, top-listing size). SettingsBLL inserts it only on the
-- first Save; SettingsBLL.Load reads it before that.
CREATE TABLE SM_DEFAULT_SETTINGS_TB (
  ByPassLogin INTEGER,
  ReceiptFooterText TEXT,
  TopListingNumber INTEGER
);

-- One row, inserted by SettingsBLL on the first Save. Reserved1 holds the
-- <CPOSShopAdditionalSettings> XML (GSTIN, UPI VPA, bank details).
CREATE TABLE SM_POS_GENERAL_SETTINGS_TB (
  TinNo TEXT,
  CSTNo TEXT,
  SSINo TEXT,
  Country TEXT,
  State TEXT,
  Website TEXT,
  Rs TEXT,
  Ps TEXT,
  Reserved1 TEXT
);

-- One row, inserted by SettingsBLL.Save or PosTaxBLL when missing. Reserved2 = <CPOSPrintSettings>
-- XML (written by SettingsBLL.Save), Reserved3 = <GstRateSlab> XML (GST slab master, PosTaxBLL
-- writes the default slabs on first read).
CREATE TABLE SM_POS_DEFAULT_SETTINGS_TB (
  Reserved2 TEXT,
  Reserved3 TEXT
);

-- Read only (SettingsBLL.Load: the first counter overrides the ini "Default Counter").
CREATE TABLE SM_POS_COUNTER_TB (
  CounterId TEXT,
  CounterName TEXT
);

-- One row; Reserved1 holds ';'-separated key=value entries (DatabaseSchemaEnsure keeps
-- "MiveZoLiteSchema=<n>" there). Only ever UPDATEd by code.
CREATE TABLE SM_POS_VERSION_INFO_TB (
  Reserved1 TEXT
);

-- Users. Reserved1 = 'Encryption=Yes' means NewPassword is UserPasswordCryptography hex;
-- otherwise NewPassword is the plain password. No code inserts users.
CREATE TABLE SM_MANAGE_USERS_TB (
  UserName TEXT,
  FullName TEXT,
  NewPassword TEXT,
  Reserved1 TEXT
);

------------------------------------------------------------------------------------------------
-- Reference data
------------------------------------------------------------------------------------------------

-- Tax categories (Reserved1 = 'GST' tag). GstTaxCategoryEnsure adds missing SGST/CGST/IGST rows
-- but does nothing when the table is missing.
CREATE TABLE SM_POS_TAX_CATEGORY_TB (
  TaxCategoryId TEXT,
  TaxCategoryName TEXT,
  Description TEXT,
  Reserved1 TEXT
);

-- Customer categories; read only. CustomersBLL refuses to save a customer without a category.
CREATE TABLE SM_CATEGORY_TB (
  CategoryId TEXT,
  CategoryName TEXT,
  IsDefault INTEGER
);

------------------------------------------------------------------------------------------------
-- Customers and suppliers
------------------------------------------------------------------------------------------------

CREATE TABLE SM_CUSTOMER_TB (
  CustomerId TEXT,
  FirstName TEXT,
  LastName TEXT,
  Title TEXT,
  Address TEXT,
  PhoneNo TEXT,
  Email TEXT,
  CategoryId TEXT,
  MembershipDate TEXT,
  ExpairyDate TEXT,
  MembershipFee REAL,
  Deposit REAL,
  Balance REAL,
  Picture TEXT,
  Comments TEXT
);

-- Reserved1 = customer GSTIN, Reserved2 = <CustomerAdditionalInfo><CustomerState> XML.
CREATE TABLE SM_POS_CUSTOMER_TB (
  CustomerId TEXT,
  TinNo TEXT,
  CSTNo TEXT,
  Reserved1 TEXT,
  Reserved2 TEXT
);

-- Created at run time by AccountsBLL / TransactionsBLL when missing; same columns.
-- EventType: 2 = payment accepted, 3 = refund / advance returned.
CREATE TABLE SM_CUSTOMER_ACCOUNT_TB (
  AccountId TEXT,
  CustomerId TEXT,
  EventDate TEXT,
  EventId TEXT,
  AmountPaid REAL,
  EventType INTEGER,
  UserName TEXT,
  Description TEXT,
  Reserved1 TEXT,
  Reserved2 TEXT,
  Reserved3 TEXT
);

-- Reserved1 = outstanding balance (written by the code as quoted text), Reserved2 = GSTIN.
CREATE TABLE SM_POS_SUPPLIER_INFO_TB (
  RegNo TEXT,
  Name TEXT,
  Address TEXT,
  Phone TEXT,
  email TEXT,
  Reserved1 TEXT,
  Reserved2 TEXT
);

CREATE TABLE SM_POS_SUPPLIER_ADDITIONAL_INFO_TB (
  SupplierId TEXT,
  State TEXT
);

------------------------------------------------------------------------------------------------
-- Stock
------------------------------------------------------------------------------------------------

-- SetQuantity = 1 means the quantity is tracked. ImagePath holds base64 image data.
CREATE TABLE SM_STOCK_TB (
  ItemId TEXT,
  ItemName TEXT,
  StockTypeId TEXT,
  Company TEXT,
  PurchasePrice REAL,
  ProfitPercentage REAL,
  SellingPrice REAL,
  SetQuantity INTEGER,
  Quantity REAL,
  ReorderLevel REAL,
  Unit TEXT,
  Tax REAL,
  TaxPercentage REAL,
  TaxType INTEGER,
  StockDate TEXT,
  Description TEXT,
  ImagePath TEXT,
  Location TEXT,
  MRP REAL
);

-- Reserved1 = HSN code.
CREATE TABLE SM_POS_STOCK_DETAILS_TB (
  ItemId TEXT,
  ItemName TEXT,
  PurchasePrice REAL,
  PurchaseTaxRate REAL,
  PurchaseTaxAmount REAL,
  TotalPrice REAL,
  Reserved1 TEXT
);

CREATE TABLE SM_POS_TAX_TB (
  ItemId TEXT,
  TaxCategoryId TEXT,
  TaxRate REAL,
  TaxAmount REAL
);

------------------------------------------------------------------------------------------------
-- Sales, quotations and held bills
------------------------------------------------------------------------------------------------

-- Status: 1 = active, 0 = cancelled/rolled back. Reserved1 = customer state,
-- Reserved2 = cess amount, Reserved3 = receipt type.
CREATE TABLE SM_SALES_TB (
  SalesId TEXT,
  SalesDate TEXT,
  CustomerId TEXT,
  GrossAmount REAL,
  DiscountAmount REAL,
  Discount REAL,
  NetAmount REAL,
  TaxAmount REAL,
  GrandTotal REAL,
  PayType TEXT,
  Status INTEGER,
  UserName TEXT,
  HandlingCharges REAL,
  Reserved1 TEXT,
  Reserved2 TEXT,
  Reserved3 TEXT
);

-- Reserved1 = line cess amount.
CREATE TABLE SM_SALES_TRANSACTION_TB (
  SalesId TEXT,
  ItemId TEXT,
  ItemName TEXT,
  Price REAL,
  Quantity REAL,
  TotalPrice REAL,
  TaxRate REAL,
  TotalTax REAL,
  CategoryName TEXT,
  Unit TEXT,
  Discount REAL,
  Reserved1 TEXT
);

-- SalesCategoryId = bill layout code from BillPrintLayout.ResolveSalesCategoryId.
CREATE TABLE SM_POS_SALES_TYPE_TB (
  SalesId TEXT,
  SalesCategoryId INTEGER,
  CounterName TEXT
);

-- TaxCategoryId '0' = tax not split into components.
CREATE TABLE SM_POS_TAX_DESCRIPTION_TB (
  SalesId TEXT,
  ItemId TEXT,
  TaxCategoryId TEXT,
  TaxRate REAL,
  TotalTaxAmount REAL
);

-- Sales returns/cancellations; BillNo = SalesId.
CREATE TABLE SM_ROLLBACK_TB (
  RollBackID TEXT,
  RollBackDate TEXT,
  BillNo TEXT,
  CustomerId TEXT,
  ItemId TEXT,
  QtyReturned REAL,
  TotalAmount REAL,
  QtyUpdatedToStock REAL,
  QtyReplaced REAL,
  AmountReturned REAL,
  Deduction REAL,
  CauseOfReturn TEXT
);

-- Quotations and held bills (Reserved3 = document type). Description = receipt type,
-- Reserved1 = customer state, Reserved2 = cess amount. "QuotatioId" is spelled as in the code.
CREATE TABLE SM_POS_QUOTATION_TB (
  QuotatioId TEXT,
  SalesDate TEXT,
  CustomerID TEXT,
  GrossAmount REAL,
  DiscountAmount REAL,
  Discount REAL,
  NetAmount REAL,
  TaxAmount REAL,
  GrandTotal REAL,
  PayType TEXT,
  UserName TEXT,
  HandlingCharges REAL,
  QuotationTitle TEXT,
  Description TEXT,
  Reserved1 TEXT,
  Reserved2 TEXT,
  Reserved3 TEXT
);

CREATE TABLE SM_POS_QUOTATION_TRANSACTION_TB (
  QuotatioId TEXT,
  ItemId TEXT,
  ItemName TEXT,
  Price REAL,
  Quantity REAL,
  TotalPrice REAL,
  TaxRate REAL,
  TotalTax REAL,
  CategoryName TEXT,
  Unit TEXT,
  Discount REAL,
  Reserved1 TEXT
);

CREATE TABLE SM_POS_QUOTATION_TYPE_TB (
  QuotatioId TEXT,
  SalesCategoryId INTEGER,
  CounterName TEXT
);

------------------------------------------------------------------------------------------------
-- Purchases
------------------------------------------------------------------------------------------------

-- Reserved1 = cess amount (text).
CREATE TABLE SM_POS_PURCHASE_TB (
  PurchaseId TEXT,
  PurchaseDate TEXT,
  SupplierId TEXT,
  SupplierName TEXT,
  SupplierAddress TEXT,
  PurchaseAmount REAL,
  PurchaseTaxAmount REAL,
  DiscountAmount REAL,
  HandlingCharge REAL,
  TotalPrice REAL,
  UserName TEXT,
  Reserved1 TEXT
);

-- Status holds the words 'Open' / 'Cancel', hence TEXT.
CREATE TABLE SM_POS_PURCHASE_TRANSACTION_TB (
  SlNo INTEGER,
  PurchaseId TEXT,
  ItemId TEXT,
  ItemName TEXT,
  Qty REAL,
  UnitPrice REAL,
  TaxRate REAL,
  TaxAmount REAL,
  TotalPrice REAL,
  BatchNo TEXT,
  ItemPrice REAL,
  Status TEXT
);

-- "Discription" is spelled as in the code.
CREATE TABLE SM_POS_ROLLBACK_PURCHASE_TB (
  PurchaseId TEXT,
  PurchaseDate TEXT,
  Discription TEXT,
  QtyReturned REAL,
  QtyUpdated REAL,
  QtyReplaced REAL,
  AmtToBeReturn REAL,
  UserName TEXT,
  RollBackDate TEXT
);

-- Reverse-charge marker rows; PurchaseBLL inserts into it inside the purchase transaction
-- without checking that the table exists. BillNo = PurchaseId.
CREATE TABLE SM_POS_PURCHASE_DETAILS_GST_TB (
  BillNo TEXT,
  ReverseCharge TEXT
);

------------------------------------------------------------------------------------------------
-- Services and service transactions
------------------------------------------------------------------------------------------------

-- Created at run time by ServicesBLL when missing; same columns.
CREATE TABLE SM_SERVICES_TB (
  ServiceTypeId TEXT PRIMARY KEY,
  ServiceType TEXT,
  Description TEXT,
  Rate REAL,
  TaxPercentage REAL,
  Reserved1 TEXT,
  Reserved2 TEXT
);

-- Created at run time by ServiceTaxBLL when missing; same columns. Reserved1 = HSN/SAC code.
CREATE TABLE SM_POS_SERVICE_TAX_TB (
  ServiceTypeId TEXT,
  TaxCategoryId TEXT,
  TaxRate REAL,
  TaxAmount REAL,
  Reserved1 TEXT,
  Reserved2 TEXT
);

-- Created at run time by TransactionsBLL when missing; same columns.
-- Status: 0 = open, 1 = closed, 2 = cancelled. Reserved1 = receipt type, Reserved2 = payment type.
CREATE TABLE SM_TRANSACTION_TB (
  TransactionId TEXT PRIMARY KEY,
  TransactionDate TEXT,
  CustomerID TEXT,
  CategoryID TEXT,
  Status INTEGER,
  GrossAmount REAL,
  DiscountAmount REAL,
  DiscountDescription TEXT,
  TaxAmount REAL,
  NetAmount REAL,
  GrandTotal REAL,
  Advance REAL,
  Balance REAL,
  UserName TEXT,
  Description TEXT,
  HandlingCharges REAL,
  Reserved1 TEXT,
  Reserved2 TEXT,
  Reserved3 TEXT
);

-- Created at run time by TransactionsBLL when missing; same columns.
CREATE TABLE SM_TRANSACTION_SERVICE_TB (
  ServiceTypeID TEXT,
  TransactionID TEXT,
  Quantity INTEGER,
  DateDelivery TEXT,
  Rate REAL,
  NetRate REAL,
  Amount REAL,
  TaxRate REAL,
  TotalTax REAL,
  CategoryName TEXT,
  FunctionDate TEXT,
  FunctionTime TEXT,
  Venue TEXT,
  Description TEXT,
  Reserved1 TEXT,
  Reserved2 TEXT
);

-- Created at run time by TransactionsBLL when missing; same columns.
CREATE TABLE SM_POS_SERVICE_TAX_DESCRIPTION_TB (
  TransactionId TEXT,
  ServiceTypeId TEXT,
  TaxCategoryId TEXT,
  TaxRate REAL,
  TotalTaxAmount REAL,
  Reserved1 TEXT,
  Reserved2 TEXT
);

------------------------------------------------------------------------------------------------
-- Miscellaneous income / expense
------------------------------------------------------------------------------------------------

-- Type = 'Income' or 'Expense'.
CREATE TABLE SM_MISC_ITEM_TB (
  MiscItemId TEXT,
  Name TEXT,
  Type TEXT,
  Description TEXT
);

CREATE TABLE SM_MISC_TRANSACTION_TB (
  MiscTransactionId TEXT,
  MiscItemId TEXT,
  Amount REAL,
  TransactionDate TEXT,
  Description TEXT
);

------------------------------------------------------------------------------------------------
-- Seed rows
------------------------------------------------------------------------------------------------

-- Blank shop: an empty name/address makes the app open its setup wizard
-- (SetupWizardState.ComputeNeedsShopSetup). Defaults match AppSettings.
INSERT INTO SM_SETTINGS_TB
  (StudioName, CityOfStudio, StudioAddress, StudioEmail, StudioPhoneNo, PictureDirectory,
   CurrentBalance, CurrencySymbol, CurrentDateFormat, PaymentMethod)
VALUES ('', '', '', '', '', '', 0.0, 'Rs.', 'dd/MM/yyyy', 'Cash');

-- The same values SettingsBLL.EnsureDefaultSettingsRow inserts (login not required).
INSERT INTO SM_DEFAULT_SETTINGS_TB (ByPassLogin, ReceiptFooterText, TopListingNumber)
VALUES (1, 'Have a nice day', 15);

-- The row DatabaseSchemaEnsure updates; no schema version recorded yet.
INSERT INTO SM_POS_VERSION_INFO_TB (Reserved1) VALUES ('');

-- The only user the app signs in with. First password: admin, stored plain
-- (Reserved1 NULL = not encrypted); changing it stores it encrypted with Reserved1 'Encryption=Yes'.
INSERT INTO SM_MANAGE_USERS_TB (UserName, FullName, NewPassword, Reserved1)
VALUES ('Admin', 'Admin', 'admin', NULL);

-- Default customer category (every customer save assigns it).
INSERT INTO SM_CATEGORY_TB (CategoryId, CategoryName, IsDefault) VALUES ('1', 'General', 1);
