-- The two SQL Server databases of ExportDoorDash as PostgreSQL schemas, for the SqlServer stand-in:
-- "App", the app database, and "Dw", the data warehouse, with the columns the export reads and a
-- few rows, dated from today. Bit columns that the queries compare with 1 are smallint.
drop schema if exists "App" cascade;
drop schema if exists "Dw" cascade;
create schema "App";
create schema "Dw";

create table "App".StoreConfig (StoreId smallint primary key, StoreName char(30), SoftwareVersion varchar(10));
create table "App".Brand (BrandId int primary key, BrandName varchar(50));
create table "App".MajorDepartment (MajorDepartmentId int primary key, MajorDepartmentName varchar(50));
create table "App".Department (DepartmentId int primary key, DepartmentName varchar(50), MajorDepartmentId int);
create table "App".Product (Upc varchar(13) primary key, BrandId int, BrandItemDescription varchar(50),
    ProductSize numeric(9,3), ProductUom varchar(4), DepartmentId int, ProductStatus char(1), ProductType char(1));
create table "App".ProductPrice (StoreId smallint, Upc varchar(13), PriceType char(1), PriceMethod char(1),
    Price numeric(9,2), DealQty smallint);
create table "App".ProductStore (StoreId smallint, Upc varchar(13), POSValid smallint,
    TaxA boolean, TaxB boolean, TaxC boolean, TaxF smallint);
create table "App".Register4680 (StoreID smallint, UPC varchar(13), WeightPriceRequired smallint, UserData2 smallint);
create table "App".Tag (TagId int primary key, TagGroup varchar(20), IsActive smallint);
create table "App".ProductTag (Upc varchar(13), TagId int);
create table "App".ProductBatchHeader (BatchId int primary key, Description varchar(50), StartDate timestamp, EndDate timestamp);
create table "App".ProductBatchDetail (BatchId int, UPC varchar(13), BatchPriceMethod char(1), BatchDealQty smallint,
    BatchSpecialPrice numeric(9,2), BatchMultiPriceGroup smallint, CouponUPC varchar(13));

create table "Dw".product_dim (product_key int primary key, upc varchar(13));
create table "Dw".date_dim (date_key int primary key, calendar_date date);
create table "Dw".daily_sales_fact (store_key int, product_key int, trans_date_key int, sales_quantity numeric(12,2));
create function "Dw".fn_DateToDateKey(d date) returns int language sql as $$ select to_char(d, 'YYYYMMDD')::int $$;

insert into "App".StoreConfig values (1, 'Main Street', '7.1'), (2, 'Hill Road', '7.1'), (99, 'Head Office', 'HQ');
insert into "App".Brand values (1, 'Acme/Acme Foods Inc'), (2, 'Fresh Farms');
insert into "App".MajorDepartment values (1, 'Grocery'), (2, 'Fresh'), (3, 'Tobacco');
insert into "App".Department values (100, 'Beverages', 1), (110, 'Pantry', 1), (200, 'Produce', 2), (300, 'Cigarettes', 3);

-- status 2 seasonal, 3 discontinued; type 1 with a UPC up to 9999: a bottle deposit
insert into "App".Product values
    ('0001230000011', 1, 'Cola', 2, 'LTR', 100, '1', '0'),            -- a cheaper batch price, deposit, tax A and B
    ('0001230000022', 1, 'Chips', 10, 'OZ', 110, '1', '0'),           -- 2 for 5.00, batch price not cheaper, no tax
    ('0020110000000', 2, 'Bananas', 1, 'LB', 200, '1', '0'),          -- a weight item by its UPC
    ('0001230000033', 1, 'Soup', 15, 'OZ', 110, '1', '0'),            -- deal quantity 0, tax C, sold before the window
    ('0001230000044', 1, 'Old Soda', 1, 'LTR', 100, '3', '0'),        -- discontinued
    ('0001230000055', 1, 'Pumpkin Pie', 1, 'EA', 110, '2', '0'),      -- seasonal, with an active seasonal tag
    ('0003000000011', 1, 'Cigars', 5, 'CT', 300, '1', '0'),           -- an excluded department
    ('0001230000066', 1, 'Candles', 4, 'CT', 110, '1', '0'),          -- TaxF 1, sold in the window
    ('0001230000077', 1, 'Lamp Oil', 1, 'QT', 110, '1', '0'),         -- TaxF 1, sold only before the window
    ('0000000000005', 1, 'Deposit', 1, 'EA', 100, '1', '1');

insert into "App".ProductPrice values
    (1, '0001230000011', 'N', 'A', 3.49, 1), (1, '0001230000022', 'N', 'B', 5.00, 2),
    (1, '0020110000000', 'N', 'A', 0.69, 1), (1, '0001230000033', 'N', 'A', 1.29, 0),
    (1, '0001230000044', 'N', 'A', 1.99, 1), (1, '0001230000055', 'N', 'A', 4.99, 1),
    (1, '0003000000011', 'N', 'A', 9.99, 1), (1, '0001230000066', 'N', 'A', 6.50, 1),
    (1, '0001230000077', 'N', 'A', 7.25, 1), (1, '0000000000005', 'N', 'A', 0.05, 1),
    (2, '0001230000011', 'N', 'A', 3.59, 1), (2, '0000000000005', 'N', 'A', 0.10, 1);

insert into "App".ProductStore values
    (1, '0001230000011', 1, true, true, false, 2), (1, '0001230000022', 1, false, false, false, 2),
    (1, '0020110000000', 1, false, false, false, 2), (1, '0001230000033', 1, false, false, true, 2),
    (1, '0001230000044', 1, false, false, false, 2), (1, '0001230000055', 1, false, false, false, 2),
    (1, '0003000000011', 1, false, false, false, 2), (1, '0001230000066', 1, true, false, false, 1),
    (1, '0001230000077', 1, true, false, false, 1), (2, '0001230000011', 1, true, true, false, 2);

insert into "App".Register4680 values
    (1, '0001230000011', 0, 5), (1, '0001230000022', 0, 0), (1, '0020110000000', 0, 0), (1, '0001230000033', 0, 0),
    (1, '0001230000044', 0, 0), (1, '0001230000055', 0, 0), (1, '0003000000011', 0, 0), (1, '0001230000066', 0, 0),
    (1, '0001230000077', 0, 0), (2, '0001230000011', 0, 5);

insert into "App".Tag values (1, 'SEASONAL', 1);
insert into "App".ProductTag values ('0001230000055', 1);

insert into "App".ProductBatchHeader values
    (1, 'Weekly|Ad', current_date - 5, current_date + 5), (2, 'Monthly', current_date - 5, current_date + 20);
insert into "App".ProductBatchDetail values
    (1, '0001230000011', 'A', 1, 2.99, null, null), (2, '0001230000011', 'A', 1, 3.19, null, null),
    (1, '0001230000022', 'A', 2, 5.00, 0, null);

insert into "Dw".product_dim values (1, '0001230000011'), (3, '0001230000033'), (5, '0001230000055'),
    (6, '0001230000066'), (7, '0001230000077');
insert into "Dw".date_dim select "Dw".fn_DateToDateKey(d::date), d::date
    from generate_series(current_date - 800, current_date, interval '1 day') d;
insert into "Dw".daily_sales_fact values
    (1, 1, "Dw".fn_DateToDateKey(current_date - 10), 3), (1, 1, "Dw".fn_DateToDateKey(current_date - 40), 4),
    (1, 3, "Dw".fn_DateToDateKey(current_date - 400), 6), (1, 5, "Dw".fn_DateToDateKey(current_date - 20), 2),
    (1, 6, "Dw".fn_DateToDateKey(current_date - 30), 1), (1, 7, "Dw".fn_DateToDateKey(current_date - 400), 2),
    (2, 1, "Dw".fn_DateToDateKey(current_date - 3), 5);
