/*
 * Builds the service's HTTP route table. Each route pairs an HTTP method and a path with a handler
 * method, which is wrapped in an ApiHandler and handed to Router.Add. Register is the single entry
 * point: it calls fourteen private group methods in a fixed order, and each one only adds routes
 * to the Router it is given, so this class keeps no state of its own. The groups are loosely by
 * area, but several route to handlers from other handler classes, so a route's group does not say
 * which class serves it. Every path starts with /api and uses GET, POST or DELETE only.
 */
namespace GarnoVik.Core.Http
{
    /// <summary>
    /// Has no fields, so the only effect of its methods is the sequence of Router.Add calls they
    /// make. To add a route, add one Add line to the right group; to add a group, also call it from
    /// Register.
    /// </summary>
    internal static class FoodRoutes
    {
        /// <summary>
        /// Meant to run once per Router, since a second call would repeat every Add for the same
        /// method and path pairs, with whatever result Router.Add gives for that. The order of the
        /// fourteen calls is the overall registration order: all auth routes come before any
        /// settings route, and so on down to the payment routes, which are added last.
        /// </summary>
        internal static void Register(Router router)
        {
            RegisterAuth(router); RegisterSettings(router); RegisterMenu(router); RegisterTable(router);
            RegisterOrder(router); RegisterPickup(router); RegisterCheckout(router); RegisterPrint(router); RegisterStock(router); RegisterMember(router);
            RegisterReport(router); RegisterCustomer(router); RegisterOps(router); RegisterPay(router);
        }
        /// <summary>
        /// Adds login, permissions, revoke and password routes, then license, role, user, config
        /// and operation-log routes. Many of these are served by OpsHandlers, LicenseHandlers or
        /// AdminHandlers rather than AuthHandlers, so check the handler class before changing
        /// behaviour behind one of these paths.
        /// </summary>
        static void RegisterAuth(Router r)
        {
            r.Add("POST", "/api/auth/login", new ApiHandler(AuthHandlers.Login));
            r.Add("GET", "/api/auth/permissions", new ApiHandler(AuthHandlers.Permissions));
            r.Add("POST", "/api/auth/revoke", new ApiHandler(AuthHandlers.Revoke));
            r.Add("POST", "/api/auth/change-password", new ApiHandler(AuthHandlers.ChangePassword));
            // Sits under /api/auth but is served by OpsHandlers.ForceResetPassword, not by
            // AuthHandlers.
            r.Add("POST", "/api/auth/force-reset-password", new ApiHandler(OpsHandlers.ForceResetPassword));
            // Only the license status read goes through LicenseHandlers. Activate, align-trial,
            // shop-info, server-url, remote-revoke and refresh all go to OpsHandlers, and refresh
            // is a GET even though it sits beside the POST routes.
            r.Add("GET", "/api/license/status", new ApiHandler(LicenseHandlers.Status));
            r.Add("POST", "/api/license/activate", new ApiHandler(OpsHandlers.LicenseActivate));
            r.Add("POST", "/api/license/align-trial", new ApiHandler(OpsHandlers.LicenseAlignTrial));
            r.Add("POST", "/api/license/shop-info", new ApiHandler(OpsHandlers.LicenseShopInfo));
            r.Add("POST", "/api/license/server-url", new ApiHandler(OpsHandlers.LicenseServerUrl));
            r.Add("POST", "/api/license/remote-revoke", new ApiHandler(OpsHandlers.LicenseRemoteRevoke));
            r.Add("GET", "/api/license/refresh", new ApiHandler(OpsHandlers.LicenseRefresh));
            // Roles have two POST write paths, /api/role/update to RoleUpdate and /api/role to
            // RoleSave. Deletion is a DELETE whose braced {name} segment is the last part of the
            // path.
            r.Add("GET", "/api/role/list", new ApiHandler(AdminHandlers.RoleList));
            r.Add("POST", "/api/role/update", new ApiHandler(AdminHandlers.RoleUpdate));
            r.Add("POST", "/api/role", new ApiHandler(AdminHandlers.RoleSave));
            r.Add("DELETE", "/api/role/{name}", new ApiHandler(AdminHandlers.RoleDelete));
            r.Add("GET", "/api/user/list", new ApiHandler(AdminHandlers.UserList));
            r.Add("POST", "/api/user/status", new ApiHandler(AdminHandlers.UserStatus));
            r.Add("POST", "/api/user/update", new ApiHandler(AdminHandlers.UserUpdate));
            // Users, unlike roles, are deleted with a POST to a path without a braced segment, so
            // whatever names the user is not taken from the path. A DELETE request on
            // /api/user/... has no route here.
            r.Add("POST", "/api/user/delete", new ApiHandler(AdminHandlers.UserDelete));
            r.Add("POST", "/api/user/reset-password", new ApiHandler(AdminHandlers.UserResetPassword));
            r.Add("POST", "/api/user", new ApiHandler(AdminHandlers.UserSave));
            // /api/config is added twice, with GET going to ConfigGet and POST to ConfigSave. The
            // method together with the path picks the handler, and the same pattern recurs for
            // settings, member rules, backup, device and print config.
            r.Add("GET", "/api/config", new ApiHandler(AdminHandlers.ConfigGet));
            r.Add("POST", "/api/config", new ApiHandler(AdminHandlers.ConfigSave));
            r.Add("GET", "/api/config/runtime", new ApiHandler(AdminHandlers.ConfigRuntime));
            r.Add("GET", "/api/operationlog/list", new ApiHandler(AdminHandlers.OperationLogList));
        }
        /// <summary>
        /// Settings reads and writes are split across three handler classes: SettingsHandlers for
        /// general settings, FoodSettingsHandlers for food settings and presets, and
        /// PayMethodHandlers for the /api/paymethod list, save and delete. Each settings area is
        /// written by a POST to its own path rather than through one shared save route.
        /// </summary>
        static void RegisterSettings(Router r)
        {
            r.Add("GET", "/api/settings/config", new ApiHandler(SettingsHandlers.ConfigGet));
            r.Add("GET", "/api/settings/food", new ApiHandler(FoodSettingsHandlers.Get));
            // /api/settings/food takes GET to Get and POST to Save, while the preset action has
            // its own path one level below.
            r.Add("POST", "/api/settings/food", new ApiHandler(FoodSettingsHandlers.Save));
            r.Add("POST", "/api/settings/food/preset", new ApiHandler(FoodSettingsHandlers.Preset));
            r.Add("POST", "/api/settings/mode", new ApiHandler(SettingsHandlers.Mode));
            r.Add("POST", "/api/settings/cloud", new ApiHandler(SettingsHandlers.Cloud));
            // The general pay settings, one provider's settings and the pay channel each have
            // their own SettingsHandlers method and path.
            r.Add("POST", "/api/settings/pay", new ApiHandler(SettingsHandlers.Pay));
            r.Add("POST", "/api/settings/lakala", new ApiHandler(SettingsHandlers.Lakala));
            r.Add("POST", "/api/settings/pay-channel", new ApiHandler(SettingsHandlers.PayChannel));
            r.Add("POST", "/api/settings/upgrade", new ApiHandler(SettingsHandlers.Upgrade));
            r.Add("POST", "/api/settings/upgrade-channel", new ApiHandler(SettingsHandlers.UpgradeChannel));
            r.Add("GET", "/api/settings/receipt", new ApiHandler(SettingsHandlers.ReceiptGet));
            r.Add("POST", "/api/settings/receipt", new ApiHandler(SettingsHandlers.ReceiptSave));
            r.Add("GET", "/api/paymethod/list", new ApiHandler(PayMethodHandlers.List));
            r.Add("POST", "/api/paymethod", new ApiHandler(PayMethodHandlers.Save));
            r.Add("DELETE", "/api/paymethod/{id}", new ApiHandler(PayMethodHandlers.Delete));
        }
        /// <summary>
        /// Menu routes cover categories, dishes, option groups, option binding, sold-out marking,
        /// periods and the full menu read. Most entity kinds follow one shape: a list GET, a save
        /// POST with no id in the path, a DELETE with {id}, and for categories and dishes also a
        /// sort POST.
        /// </summary>
        static void RegisterMenu(Router r)
        {
            r.Add("GET", "/api/menu/categories", new ApiHandler(MenuHandlers.CategoryList));
            r.Add("POST", "/api/menu/category", new ApiHandler(MenuHandlers.CategorySave));
            r.Add("DELETE", "/api/menu/category/{id}", new ApiHandler(MenuHandlers.CategoryDelete));
            r.Add("POST", "/api/menu/categories/sort", new ApiHandler(MenuHandlers.CategorySort));
            r.Add("GET", "/api/menu/dishes", new ApiHandler(MenuHandlers.DishList));
            // DishGet is bound to two paths, one with no braced id and one with {id}, so the
            // handler gets requests of both shapes. Dropping either line stops that request shape
            // from reaching DishGet.
            r.Add("GET", "/api/menu/dish", new ApiHandler(MenuHandlers.DishGet));
            r.Add("GET", "/api/menu/dish/{id}", new ApiHandler(MenuHandlers.DishGet));
            r.Add("POST", "/api/menu/dish", new ApiHandler(MenuHandlers.DishSave));
            r.Add("POST", "/api/menu/dish-print-label", new ApiHandler(MenuHandlers.DishPrintLabel));
            // The path named dish-print goes to DishKitchenPrint, while dish-print-label goes to
            // DishPrintLabel.
            r.Add("POST", "/api/menu/dish-print", new ApiHandler(MenuHandlers.DishKitchenPrint));
            r.Add("DELETE", "/api/menu/dish/{id}", new ApiHandler(MenuHandlers.DishDelete));
            r.Add("POST", "/api/menu/dishes/sort", new ApiHandler(MenuHandlers.DishSort));
            r.Add("GET", "/api/menu/option-groups", new ApiHandler(MenuHandlers.OptionGroupList));
            r.Add("POST", "/api/menu/option-group", new ApiHandler(MenuHandlers.OptionGroupSave));
            r.Add("POST", "/api/menu/option-group/copy", new ApiHandler(MenuHandlers.OptionGroupCopy));
            // The option-group impact read is a GET with no id in the path, separate from
            // OptionGroupDelete.
            r.Add("GET", "/api/menu/option-group/impact", new ApiHandler(MenuHandlers.OptionGroupImpact));
            r.Add("DELETE", "/api/menu/option-group/{id}", new ApiHandler(MenuHandlers.OptionGroupDelete));
            r.Add("POST", "/api/menu/option-bind", new ApiHandler(MenuHandlers.OptionBind));
            r.Add("GET", "/api/menu/dish-option-groups", new ApiHandler(MenuHandlers.DishOptionGroups));
            r.Add("POST", "/api/menu/sold-out", new ApiHandler(MenuHandlers.SoldOut));
            r.Add("GET", "/api/menu/periods", new ApiHandler(MenuHandlers.PeriodList));
            r.Add("POST", "/api/menu/period", new ApiHandler(MenuHandlers.PeriodSave));
            r.Add("DELETE", "/api/menu/period/{id}", new ApiHandler(MenuHandlers.PeriodDelete));
            // The bare /api/menu is added last in this group, after every longer /api/menu/...
            // path.
            r.Add("GET", "/api/menu", new ApiHandler(MenuHandlers.Menu));
        }
        /// <summary>
        /// Table routes: areas with list, save, delete and sort; tables with list, save, batch and
        /// delete; then the table actions open, transfer, merge, split and clear; QR and poster
        /// output; and staff-side call handling.
        /// </summary>
        static void RegisterTable(Router r)
        {
            r.Add("GET", "/api/table/areas", new ApiHandler(TableHandlers.AreaList));
            r.Add("POST", "/api/table/area", new ApiHandler(TableHandlers.AreaSave));
            r.Add("DELETE", "/api/table/area/{id}", new ApiHandler(TableHandlers.AreaDelete));
            r.Add("POST", "/api/table/areas/sort", new ApiHandler(TableHandlers.AreaSort));
            r.Add("GET", "/api/table/list", new ApiHandler(TableHandlers.TableList));
            r.Add("POST", "/api/table", new ApiHandler(TableHandlers.TableSave));
            r.Add("POST", "/api/table/batch", new ApiHandler(TableHandlers.TableBatch));
            r.Add("DELETE", "/api/table/{id}", new ApiHandler(TableHandlers.TableDelete));
            // The table actions are all POSTs to fixed paths with no braced segment, so the tables
            // they act on are not read from the path.
            r.Add("POST", "/api/table/open", new ApiHandler(TableHandlers.Open));
            r.Add("POST", "/api/table/transfer", new ApiHandler(TableHandlers.Transfer));
            r.Add("POST", "/api/table/merge", new ApiHandler(TableHandlers.Merge));
            r.Add("POST", "/api/table/split", new ApiHandler(TableHandlers.Split));
            r.Add("POST", "/api/table/clear", new ApiHandler(TableHandlers.Clear));
            r.Add("POST", "/api/table/qr", new ApiHandler(TableHandlers.Qr));
            r.Add("POST", "/api/table/poster", new ApiHandler(TableHandlers.Poster));
            // Staff call routes served by TableHandlers. The customer-side /api/customer/call in
            // RegisterCustomer is a different handler, CustomerHandlers.Call.
            r.Add("POST", "/api/table/call", new ApiHandler(TableHandlers.Call));
            r.Add("GET", "/api/table/calls", new ApiHandler(TableHandlers.CallList));
            r.Add("POST", "/api/table/call/handle", new ApiHandler(TableHandlers.CallHandle));
        }
        /// <summary>
        /// Order routes, plus refund-reason CRUD under /api/refund and the hang routes under
        /// /api/hang, each served by its own handler class.
        /// </summary>
        static void RegisterOrder(Router r)
        {
            r.Add("POST", "/api/order", new ApiHandler(OrderHandlers.Create));
            r.Add("GET", "/api/order/list", new ApiHandler(OrderHandlers.List));
            r.Add("GET", "/api/order/detail", new ApiHandler(OrderHandlers.Detail));
            r.Add("POST", "/api/order/status", new ApiHandler(OrderHandlers.SetStatus));
            r.Add("POST", "/api/order/cancel-item", new ApiHandler(OrderHandlers.CancelItem));
            // Refund reasons are registered in the order group but served by RefundReasonHandlers.
            // The refund action itself is /api/checkout/refund in RegisterCheckout.
            r.Add("GET", "/api/refund/reasons", new ApiHandler(RefundReasonHandlers.List));
            r.Add("POST", "/api/refund/reason", new ApiHandler(RefundReasonHandlers.Save));
            r.Add("DELETE", "/api/refund/reason/{id}", new ApiHandler(RefundReasonHandlers.Delete));
            r.Add("POST", "/api/order/void", new ApiHandler(OrderHandlers.Void));
            r.Add("POST", "/api/order/remind", new ApiHandler(OrderHandlers.Remind));
            r.Add("POST", "/api/order/order-type", new ApiHandler(OrderHandlers.SetOrderType));
            // HangHandlers gets four routes: create and take as POSTs, list as a GET, and delete
            // as a DELETE with {id}.
            r.Add("POST", "/api/hang", new ApiHandler(HangHandlers.Create));
            r.Add("GET", "/api/hang/list", new ApiHandler(HangHandlers.List));
            r.Add("POST", "/api/hang/take", new ApiHandler(HangHandlers.Take));
            r.Add("DELETE", "/api/hang/{id}", new ApiHandler(HangHandlers.Delete));
        }
        /// <summary>
        /// Pickup routes under /api/pickup. /api/call/state also belongs to this group and is
        /// served by PickupHandlers.CallState, not by TableHandlers.
        /// </summary>
        static void RegisterPickup(Router r)
        {
            r.Add("GET", "/api/pickup/state", new ApiHandler(PickupHandlers.State));
            r.Add("POST", "/api/pickup/ready", new ApiHandler(PickupHandlers.Ready));
            r.Add("POST", "/api/pickup/back", new ApiHandler(PickupHandlers.Back));
            r.Add("POST", "/api/pickup/recall", new ApiHandler(PickupHandlers.Recall));
            r.Add("GET", "/api/call/state", new ApiHandler(PickupHandlers.CallState));
        }
        /// <summary>
        /// Checkout preview, pay, refund and reprint, then shift open, close, current, report, list
        /// and reprint. Every route here goes to CheckoutHandlers.
        /// </summary>
        static void RegisterCheckout(Router r)
        {
            r.Add("POST", "/api/checkout/preview", new ApiHandler(CheckoutHandlers.Preview));
            r.Add("POST", "/api/checkout/pay", new ApiHandler(CheckoutHandlers.Pay));
            r.Add("POST", "/api/checkout/refund", new ApiHandler(CheckoutHandlers.Refund));
            r.Add("POST", "/api/checkout/reprint", new ApiHandler(CheckoutHandlers.Reprint));
            r.Add("GET", "/api/shift/current", new ApiHandler(CheckoutHandlers.ShiftCurrent));
            r.Add("POST", "/api/shift/open", new ApiHandler(CheckoutHandlers.ShiftOpen));
            r.Add("POST", "/api/shift/close", new ApiHandler(CheckoutHandlers.ShiftClose));
            r.Add("GET", "/api/shift/report", new ApiHandler(CheckoutHandlers.ShiftReport));
            r.Add("GET", "/api/shift/list", new ApiHandler(CheckoutHandlers.ShiftList));
            r.Add("POST", "/api/shift/reprint", new ApiHandler(CheckoutHandlers.ShiftReprint));
            // ShiftClose is bound at both /api/shift/close and /api/pos/shift/close, so any change
            // to that handler affects both paths. Removing either line leaves only the other path
            // reaching it.
            r.Add("POST", "/api/pos/shift/close", new ApiHandler(CheckoutHandlers.ShiftClose));
        }
        /// <summary>
        /// Print routes: printers and rules, the job queue (enqueue, list, single job content by
        /// {id}, retry, clean, flush), failure listing and dismissal, test and preview prints, cup
        /// labels and their config, receipt config, and the drawer.
        /// </summary>
        static void RegisterPrint(Router r)
        {
            r.Add("GET", "/api/print/printers", new ApiHandler(PrintHandlers.PrinterList));
            r.Add("POST", "/api/print/printer", new ApiHandler(PrintHandlers.PrinterSave));
            r.Add("DELETE", "/api/print/printer/{id}", new ApiHandler(PrintHandlers.PrinterDelete));
            r.Add("GET", "/api/print/rules", new ApiHandler(PrintHandlers.RuleList));
            r.Add("POST", "/api/print/rule", new ApiHandler(PrintHandlers.RuleSave));
            r.Add("POST", "/api/print/enqueue", new ApiHandler(PrintHandlers.Enqueue));
            r.Add("GET", "/api/print/jobs", new ApiHandler(PrintHandlers.JobList));
            r.Add("GET", "/api/print/job/{id}", new ApiHandler(PrintHandlers.JobContent));
            r.Add("POST", "/api/print/retry", new ApiHandler(PrintHandlers.Retry));
            r.Add("POST", "/api/print/jobs/clean", new ApiHandler(PrintHandlers.CleanJobs));
            r.Add("POST", "/api/print/flush", new ApiHandler(PrintHandlers.Flush));
            r.Add("POST", "/api/print/test", new ApiHandler(PrintHandlers.Test));
            r.Add("POST", "/api/print/receipt-preview", new ApiHandler(PrintHandlers.ReceiptPreview));
            r.Add("GET", "/api/print/failures", new ApiHandler(PrintHandlers.Failures));
            r.Add("POST", "/api/print/failures/dismiss", new ApiHandler(PrintHandlers.DismissFailures));
            r.Add("POST", "/api/print/test-label", new ApiHandler(PrintHandlers.TestLabel));
            r.Add("POST", "/api/print/cup", new ApiHandler(PrintHandlers.Cup));
            // cup-config uses two handlers, CupConfigGet for GET and CupConfig for POST.
            // receipt-config below sends both methods to the one ReceiptConfig handler, so that
            // handler is the one that has to tell a read from a write.
            r.Add("GET", "/api/print/cup-config", new ApiHandler(PrintHandlers.CupConfigGet));
            r.Add("POST", "/api/print/cup-config", new ApiHandler(PrintHandlers.CupConfig));
            r.Add("GET", "/api/print/receipt-config", new ApiHandler(PrintHandlers.ReceiptConfig));
            r.Add("POST", "/api/print/receipt-config", new ApiHandler(PrintHandlers.ReceiptConfig));
            r.Add("POST", "/api/print/cup-preview", new ApiHandler(PrintHandlers.CupPreview));
            // The drawer route here goes to PrintHandlers.Drawer. /api/device/open-drawer in
            // RegisterOps goes to OpsHandlers.DeviceOpenDrawer, a separate handler.
            r.Add("POST", "/api/print/drawer", new ApiHandler(PrintHandlers.Drawer));
        }
        /// <summary>
        /// Stock routes: material list, save and delete; in, out and check movements as POSTs; flow
        /// and warning reads as GETs; and cost recalculation through two handlers, RecalcCost at
        /// /api/stock/cost and RecalcAllCost at /api/stock/cost-all.
        /// </summary>
        static void RegisterStock(Router r)
        {
            r.Add("GET", "/api/stock/materials", new ApiHandler(StockHandlers.MaterialList));
            r.Add("POST", "/api/stock/material", new ApiHandler(StockHandlers.MaterialSave));
            r.Add("DELETE", "/api/stock/material/{id}", new ApiHandler(StockHandlers.MaterialDelete));
            r.Add("POST", "/api/stock/in", new ApiHandler(StockHandlers.StockIn));
            r.Add("POST", "/api/stock/out", new ApiHandler(StockHandlers.StockOut));
            r.Add("POST", "/api/stock/check", new ApiHandler(StockHandlers.StockCheck));
            r.Add("GET", "/api/stock/flow", new ApiHandler(StockHandlers.Flow));
            r.Add("GET", "/api/stock/warning", new ApiHandler(StockHandlers.Warning));
            r.Add("POST", "/api/stock/cost", new ApiHandler(StockHandlers.RecalcCost));
            r.Add("POST", "/api/stock/cost-all", new ApiHandler(StockHandlers.RecalcAllCost));
        }
        /// <summary>
        /// Member routes: list and search, member categories, rules read and save on one path,
        /// coupons, registration, update, recharge, refund, points adjustment, and per-phone lookup
        /// and flow.
        /// </summary>
        static void RegisterMember(Router r)
        {
            r.Add("GET", "/api/member/list", new ApiHandler(MemberHandlers.List));
            r.Add("GET", "/api/member/search", new ApiHandler(MemberHandlers.Search));
            r.Add("GET", "/api/member/categories", new ApiHandler(MemberHandlers.CategoryList));
            r.Add("POST", "/api/member/category", new ApiHandler(MemberHandlers.CategorySave));
            r.Add("DELETE", "/api/member/category/{id}", new ApiHandler(MemberHandlers.CategoryDelete));
            r.Add("GET", "/api/member/rules", new ApiHandler(MemberHandlers.Rules));
            r.Add("POST", "/api/member/rules", new ApiHandler(MemberHandlers.RulesSave));
            r.Add("GET", "/api/member/coupons", new ApiHandler(MemberHandlers.CouponList));
            r.Add("POST", "/api/member/coupon", new ApiHandler(MemberHandlers.CouponSave));
            r.Add("DELETE", "/api/member/coupon/{id}", new ApiHandler(MemberHandlers.CouponDelete));
            // Registration is a POST to the bare /api/member, while update, recharge, refund and
            // points each have their own POST subpath.
            r.Add("POST", "/api/member", new ApiHandler(MemberHandlers.Register));
            r.Add("POST", "/api/member/update", new ApiHandler(MemberHandlers.Update));
            r.Add("POST", "/api/member/recharge", new ApiHandler(MemberHandlers.Recharge));
            r.Add("POST", "/api/member/refund", new ApiHandler(MemberHandlers.Refund));
            r.Add("POST", "/api/member/points", new ApiHandler(MemberHandlers.AdjustPoints));
            // These two are added last in the group. The {phone} segment sits in the same position
            // as the literal segments list, search, categories, rules and coupons, so a GET such
            // as /api/member/list also has the shape of /api/member/{phone}. The literal routes
            // are registered first, and /api/member/{phone}/flow comes before /api/member/{phone};
            // keep that order when adding member routes.
            r.Add("GET", "/api/member/{phone}/flow", new ApiHandler(MemberHandlers.Flow));
            r.Add("GET", "/api/member/{phone}", new ApiHandler(MemberHandlers.Get));
        }
        /// <summary>
        /// Report routes, all GETs, each to its own ReportHandlers method, including export.
        /// </summary>
        static void RegisterReport(Router r)
        {
            r.Add("GET", "/api/report/overview", new ApiHandler(ReportHandlers.Overview));
            r.Add("GET", "/api/report/sales", new ApiHandler(ReportHandlers.Sales));
            r.Add("GET", "/api/report/dishes", new ApiHandler(ReportHandlers.Dishes));
            r.Add("GET", "/api/report/hourly", new ApiHandler(ReportHandlers.Hourly));
            r.Add("GET", "/api/report/pay-methods", new ApiHandler(ReportHandlers.PayMethods));
            r.Add("GET", "/api/report/member-consume", new ApiHandler(ReportHandlers.MemberConsume));
            r.Add("GET", "/api/report/refunds", new ApiHandler(ReportHandlers.Refunds));
            r.Add("GET", "/api/report/cancels", new ApiHandler(ReportHandlers.Cancels));
            r.Add("GET", "/api/report/cancel-stats", new ApiHandler(ReportHandlers.CancelStats));
            r.Add("GET", "/api/report/staff", new ApiHandler(ReportHandlers.Staff));
            r.Add("GET", "/api/report/export", new ApiHandler(ReportHandlers.Export));
        }
        /// <summary>
        /// Customer-facing routes under /api/customer, served by CustomerHandlers rather than the
        /// MenuHandlers, OrderHandlers, TableHandlers or PayHandlers methods behind the staff paths
        /// with similar names.
        /// </summary>
        static void RegisterCustomer(Router r)
        {
            r.Add("GET", "/api/customer/menu", new ApiHandler(CustomerHandlers.Menu));
            r.Add("POST", "/api/customer/order", new ApiHandler(CustomerHandlers.Order));
            r.Add("GET", "/api/customer/status", new ApiHandler(CustomerHandlers.Status));
            r.Add("POST", "/api/customer/call", new ApiHandler(CustomerHandlers.Call));
            r.Add("POST", "/api/customer/qr", new ApiHandler(CustomerHandlers.Qr));
            r.Add("POST", "/api/customer/pay", new ApiHandler(CustomerHandlers.Pay));
            // pay-status is a POST, unlike the status read above, which is a GET.
            r.Add("POST", "/api/customer/pay-status", new ApiHandler(CustomerHandlers.PayStatus));
        }
        /// <summary>
        /// Ops routes: backup export, import, file export and restore, snapshot and config;
        /// business-data cleaning, full reset and demo loading through DataHandlers; device test
        /// print, drawer, print config and online status; and three upgrade checks.
        /// </summary>
        static void RegisterOps(Router r)
        {
            r.Add("GET", "/api/backup/export", new ApiHandler(OpsHandlers.BackupExport));
            r.Add("POST", "/api/backup/import", new ApiHandler(OpsHandlers.BackupImport));
            r.Add("POST", "/api/backup/export-file", new ApiHandler(OpsHandlers.BackupExportFile));
            r.Add("POST", "/api/backup/restore-file", new ApiHandler(OpsHandlers.BackupRestoreFile));
            r.Add("POST", "/api/backup/snapshot", new ApiHandler(OpsHandlers.BackupSnapshot));
            r.Add("GET", "/api/backup/config", new ApiHandler(OpsHandlers.BackupConfigGet));
            r.Add("POST", "/api/backup/config", new ApiHandler(OpsHandlers.BackupConfigSave));
            // These three data actions are POSTs to fixed paths and the only routes served by
            // DataHandlers.
            r.Add("POST", "/api/data/clean-business", new ApiHandler(DataHandlers.CleanBusiness));
            r.Add("POST", "/api/data/reset-all", new ApiHandler(DataHandlers.ResetAll));
            r.Add("POST", "/api/data/load-demo", new ApiHandler(DataHandlers.LoadDemo));
            // Device test print goes to OpsHandlers.DeviceTestPrint, separate from
            // /api/print/test, which is PrintHandlers.Test.
            r.Add("POST", "/api/device/test-print", new ApiHandler(OpsHandlers.DeviceTestPrint));
            r.Add("POST", "/api/device/open-drawer", new ApiHandler(OpsHandlers.DeviceOpenDrawer));
            r.Add("GET", "/api/device/print-config", new ApiHandler(OpsHandlers.DevicePrintConfigGet));
            r.Add("POST", "/api/device/print-config", new ApiHandler(OpsHandlers.DevicePrintConfigSave));
            r.Add("GET", "/api/device/online", new ApiHandler(OpsHandlers.DeviceOnline));
            // Three upgrade checks, each a GET with its own handler: check, front-check and
            // login-check.
            r.Add("GET", "/api/upgrade/check", new ApiHandler(OpsHandlers.UpgradeCheck));
            r.Add("GET", "/api/upgrade/front-check", new ApiHandler(OpsHandlers.UpgradeFrontCheck));
            r.Add("GET", "/api/upgrade/login-check", new ApiHandler(OpsHandlers.UpgradeLoginCheck));
        }

        /// <summary>
        /// Payment routes: two provider-named groups, each with prepay, authcode, query and close;
        /// a qr group with prepay, query and close but no authcode route; scan pay and its query;
        /// and the scan-provider read.
        /// </summary>
        static void RegisterPay(Router r)
        {
            r.Add("POST", "/api/pay/yeepay/prepay", new ApiHandler(PayHandlers.YeepayPrepay));
            r.Add("POST", "/api/pay/yeepay/authcode", new ApiHandler(PayHandlers.YeepayAuthCodePay));
            r.Add("POST", "/api/pay/yeepay/query", new ApiHandler(PayHandlers.YeepayQuery));
            r.Add("POST", "/api/pay/yeepay/close", new ApiHandler(PayHandlers.YeepayClose));
            r.Add("POST", "/api/pay/lakala/prepay", new ApiHandler(PayHandlers.LakalaPrepay));
            r.Add("POST", "/api/pay/lakala/authcode", new ApiHandler(PayHandlers.LakalaAuthCodePay));
            r.Add("POST", "/api/pay/lakala/query", new ApiHandler(PayHandlers.LakalaQuery));
            r.Add("POST", "/api/pay/lakala/close", new ApiHandler(PayHandlers.LakalaClose));
            r.Add("POST", "/api/pay/qr/prepay", new ApiHandler(PayHandlers.QrPrepay));
            r.Add("POST", "/api/pay/qr/query", new ApiHandler(PayHandlers.QrQuery));
            r.Add("POST", "/api/pay/qr/close", new ApiHandler(PayHandlers.QrClose));
            // scan and scan/query carry no provider segment in the path, and scan-provider is the
            // only GET among the payment routes.
            r.Add("POST", "/api/pay/scan", new ApiHandler(PayHandlers.ScanPay));
            r.Add("POST", "/api/pay/scan/query", new ApiHandler(PayHandlers.ScanQuery));
            r.Add("GET", "/api/pay/scan-provider", new ApiHandler(PayHandlers.ScanProvider));
        }
    }
}
