/*
 * Holds the database structure as an ordered list of SQLite statements, grouped into system,
 * tables and areas, dishes, materials and recipes, orders, printing and pickup, and members. Every
 * statement uses IF NOT EXISTS, so running the whole list again on an existing database leaves its
 * tables and data as they are. Tables refer to each other by integer ids or by text keys such as
 * order_no and phone, with no FOREIGN KEY constraints. Uniqueness is enforced only where declared:
 * username, order_no, member phone and pickup order_no, plus the composite keys on
 * role_permissions, dish_option_groups, dish_bom and print_rules.
 */
namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 建表语句：库结构的唯一来源。DbManager 每次启动逐句执行，并按它建的模板库给老库补列。
    /// 时间列存本地时间文本 yyyy-MM-ddTHH:mm:ss.fff；金额、数量为 REAL；开关为 0/1。
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Each CREATE INDEX comes after its table, because SQLite needs the table to exist before
        /// the index can be created. Because of IF NOT EXISTS, editing a column list here has no
        /// effect on a table that already exists; it only changes newly created databases. Columns
        /// declared NOT NULL carry defaults, so inserts may omit them. For example, a new order
        /// starts with status 'pending', pay_status 'unpaid' and print_state 'none', and a new
        /// table row starts with status 'free' and seats 4.
        /// </summary>
        public static readonly string[] Statements =
        {
            // ---------------------------------------------------------------- 系统
            "CREATE TABLE IF NOT EXISTS config (key TEXT PRIMARY KEY, value TEXT)",
            "CREATE TABLE IF NOT EXISTS users (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE, password TEXT NOT NULL, role TEXT NOT NULL, status INTEGER NOT NULL DEFAULT 1, fail_count INTEGER NOT NULL DEFAULT 0, lock_until TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS roles (name TEXT PRIMARY KEY, built_in INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS role_permissions (role TEXT NOT NULL, perm TEXT NOT NULL, PRIMARY KEY (role, perm))",
            "CREATE TABLE IF NOT EXISTS operation_log (id INTEGER PRIMARY KEY AUTOINCREMENT, operator TEXT, action TEXT, target TEXT, detail TEXT, create_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_operation_log_time ON operation_log(create_time)",
            "CREATE TABLE IF NOT EXISTS pay_methods (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, sort INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, built_in INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS refund_reasons (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT)",

            // ---------------------------------------------------------------- 桌台
            "CREATE TABLE IF NOT EXISTS areas (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS dining_tables (id INTEGER PRIMARY KEY AUTOINCREMENT, area_id INTEGER, name TEXT NOT NULL, seats INTEGER NOT NULL DEFAULT 4, status TEXT NOT NULL DEFAULT 'free', current_order_id INTEGER, guest_count INTEGER NOT NULL DEFAULT 0, bill_amount REAL NOT NULL DEFAULT 0, bill_items INTEGER NOT NULL DEFAULT 0, open_time TEXT, qr_token TEXT, sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT, update_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_dining_tables_qr ON dining_tables(qr_token)",
            "CREATE TABLE IF NOT EXISTS calls (id INTEGER PRIMARY KEY AUTOINCREMENT, table_id INTEGER, table_name TEXT, kind TEXT, handled INTEGER NOT NULL DEFAULT 0, operator TEXT, create_time TEXT, finish_time TEXT)",

            // ---------------------------------------------------------------- 菜品
            "CREATE TABLE IF NOT EXISTS categories (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, print_target TEXT NOT NULL DEFAULT 'kitchen', print_mode TEXT NOT NULL DEFAULT '', sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS dishes (id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT, name TEXT NOT NULL, category_id INTEGER, unit TEXT, price REAL NOT NULL DEFAULT 0, member_price REAL NOT NULL DEFAULT 0, cost_price REAL NOT NULL DEFAULT 0, image TEXT, description TEXT, is_combo INTEGER NOT NULL DEFAULT 0, stock_mode TEXT NOT NULL DEFAULT 'none', stock_qty REAL NOT NULL DEFAULT 0, warn_qty REAL NOT NULL DEFAULT 0, sold_out INTEGER NOT NULL DEFAULT 0, limit_qty REAL NOT NULL DEFAULT -1, limit_date TEXT, print_label INTEGER NOT NULL DEFAULT 1, print_mode TEXT NOT NULL DEFAULT '', print_printer INTEGER NOT NULL DEFAULT 0, sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT, update_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_dishes_category ON dishes(category_id)",
            "CREATE INDEX IF NOT EXISTS idx_dishes_code ON dishes(code)",
            "CREATE TABLE IF NOT EXISTS dish_specs (id INTEGER PRIMARY KEY AUTOINCREMENT, dish_id INTEGER NOT NULL, name TEXT NOT NULL, extra_price REAL NOT NULL DEFAULT 0, is_default INTEGER NOT NULL DEFAULT 0, sort_no INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS dish_addons (id INTEGER PRIMARY KEY AUTOINCREMENT, dish_id INTEGER NOT NULL, group_name TEXT NOT NULL DEFAULT '', name TEXT NOT NULL, extra_price REAL NOT NULL DEFAULT 0, is_default INTEGER NOT NULL DEFAULT 0, sort_no INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS option_groups (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, kind TEXT NOT NULL DEFAULT '', multi INTEGER NOT NULL DEFAULT 0, sort_no INTEGER NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS option_items (id INTEGER PRIMARY KEY AUTOINCREMENT, group_id INTEGER NOT NULL, name TEXT NOT NULL, extra_price REAL NOT NULL DEFAULT 0, is_default INTEGER NOT NULL DEFAULT 0, sort_no INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS dish_option_groups (dish_id INTEGER NOT NULL, group_id INTEGER NOT NULL, PRIMARY KEY (dish_id, group_id))",
            "CREATE TABLE IF NOT EXISTS combo_groups (id INTEGER PRIMARY KEY AUTOINCREMENT, combo_dish_id INTEGER NOT NULL, name TEXT, pick_count INTEGER NOT NULL DEFAULT 1, sort_no INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS combo_items (id INTEGER PRIMARY KEY AUTOINCREMENT, combo_dish_id INTEGER NOT NULL, dish_id INTEGER NOT NULL, qty REAL NOT NULL DEFAULT 1, sort_no INTEGER NOT NULL DEFAULT 0, group_id INTEGER NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS price_periods (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, start_time TEXT, end_time TEXT, discount_rate REAL NOT NULL DEFAULT 100, apply_scope TEXT NOT NULL DEFAULT 'all', category_id INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT)",

            // ---------------------------------------------------------------- 原料与配方
            "CREATE TABLE IF NOT EXISTS materials (id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT, name TEXT NOT NULL, unit TEXT, stock_qty REAL NOT NULL DEFAULT 0, warn_qty REAL NOT NULL DEFAULT 0, cost_price REAL NOT NULL DEFAULT 0, disabled INTEGER NOT NULL DEFAULT 0, create_time TEXT, update_time TEXT)",
            "CREATE TABLE IF NOT EXISTS dish_bom (id INTEGER PRIMARY KEY AUTOINCREMENT, dish_id INTEGER NOT NULL, material_id INTEGER NOT NULL, qty REAL NOT NULL DEFAULT 0, UNIQUE (dish_id, material_id))",
            "CREATE TABLE IF NOT EXISTS material_flow (id INTEGER PRIMARY KEY AUTOINCREMENT, material_id INTEGER NOT NULL, biz_type TEXT, biz_no TEXT, qty REAL NOT NULL DEFAULT 0, price REAL NOT NULL DEFAULT 0, amount REAL NOT NULL DEFAULT 0, balance_qty REAL NOT NULL DEFAULT 0, operator TEXT, remark TEXT, create_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_material_flow_material ON material_flow(material_id)",

            // ---------------------------------------------------------------- 订单
            "CREATE TABLE IF NOT EXISTS orders (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL UNIQUE, order_type TEXT NOT NULL DEFAULT 'dinein', source TEXT NOT NULL DEFAULT 'pos', table_id INTEGER, table_name TEXT, guest_count INTEGER NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'pending', pay_status TEXT NOT NULL DEFAULT 'unpaid', total REAL NOT NULL DEFAULT 0, discount REAL NOT NULL DEFAULT 0, payable REAL NOT NULL DEFAULT 0, paid REAL NOT NULL DEFAULT 0, cost REAL NOT NULL DEFAULT 0, member_phone TEXT, coupon_id INTEGER, coupon_cut REAL NOT NULL DEFAULT 0, pickup_no TEXT NOT NULL DEFAULT '', pickup_day TEXT NOT NULL DEFAULT '', operator TEXT, shift_no TEXT, remark TEXT, print_state TEXT NOT NULL DEFAULT 'none', call_count INTEGER NOT NULL DEFAULT 0, create_time TEXT, update_time TEXT, checkout_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_orders_time ON orders(create_time)",
            "CREATE INDEX IF NOT EXISTS idx_orders_table ON orders(table_id)",
            "CREATE INDEX IF NOT EXISTS idx_orders_shift ON orders(shift_no)",
            "CREATE TABLE IF NOT EXISTS order_items (id INTEGER PRIMARY KEY AUTOINCREMENT, order_id INTEGER NOT NULL, dish_id INTEGER, dish_name TEXT, category_id INTEGER, spec_text TEXT, addon_text TEXT, remark TEXT, price REAL NOT NULL DEFAULT 0, qty REAL NOT NULL DEFAULT 1, amount REAL NOT NULL DEFAULT 0, cost REAL NOT NULL DEFAULT 0, status TEXT NOT NULL DEFAULT 'pending', printed INTEGER NOT NULL DEFAULT 0, seq INTEGER NOT NULL DEFAULT 0, combo_parent_id INTEGER NOT NULL DEFAULT 0, cancel_reason TEXT, create_time TEXT, update_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_order_items_order ON order_items(order_id)",
            "CREATE TABLE IF NOT EXISTS order_payments (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL, method TEXT NOT NULL, amount REAL NOT NULL DEFAULT 0, ref_no TEXT, operator TEXT, create_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_order_payments_order ON order_payments(order_no)",
            "CREATE TABLE IF NOT EXISTS held_bills (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, cart_json TEXT, total REAL NOT NULL DEFAULT 0, order_type TEXT, operator TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS refunds (id INTEGER PRIMARY KEY AUTOINCREMENT, refund_no TEXT NOT NULL, order_no TEXT NOT NULL, amount REAL NOT NULL DEFAULT 0, reason TEXT, pay_method TEXT, operator TEXT, shift_no TEXT, create_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_refunds_order ON refunds(order_no)",
            "CREATE TABLE IF NOT EXISTS refund_items (id INTEGER PRIMARY KEY AUTOINCREMENT, refund_no TEXT NOT NULL, order_no TEXT, dish_id INTEGER, dish_name TEXT, spec_text TEXT, qty REAL NOT NULL DEFAULT 0, amount REAL NOT NULL DEFAULT 0)",
            "CREATE TABLE IF NOT EXISTS shifts (id INTEGER PRIMARY KEY AUTOINCREMENT, shift_no TEXT NOT NULL, operator TEXT, open_time TEXT, close_time TEXT, open_cash REAL NOT NULL DEFAULT 0, cash_sales REAL NOT NULL DEFAULT 0, total_sales REAL NOT NULL DEFAULT 0, refund_amount REAL NOT NULL DEFAULT 0, recharge_amount REAL NOT NULL DEFAULT 0, order_count INTEGER NOT NULL DEFAULT 0, diff_cash REAL NOT NULL DEFAULT 0, remark TEXT)",

            // ---------------------------------------------------------------- 出品、打印、取餐
            "CREATE TABLE IF NOT EXISTS printers (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, kind TEXT NOT NULL DEFAULT 'front', channel TEXT, target TEXT, paper_width INTEGER NOT NULL DEFAULT 80, copies INTEGER NOT NULL DEFAULT 1, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS print_rules (id INTEGER PRIMARY KEY AUTOINCREMENT, category_id INTEGER NOT NULL, printer_id INTEGER NOT NULL, enabled INTEGER NOT NULL DEFAULT 1, UNIQUE (category_id, printer_id))",
            "CREATE TABLE IF NOT EXISTS print_jobs (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT, printer_id INTEGER, job_kind TEXT, content TEXT, state TEXT NOT NULL DEFAULT 'pending', retry INTEGER NOT NULL DEFAULT 0, error TEXT, create_time TEXT, finish_time TEXT)",
            "CREATE INDEX IF NOT EXISTS idx_print_jobs_state ON print_jobs(state)",
            "CREATE TABLE IF NOT EXISTS pickup_tasks (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL UNIQUE, pickup_no TEXT, state TEXT NOT NULL DEFAULT 'waiting', ready_items TEXT NOT NULL DEFAULT '', ready_time TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS call_logs (id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT, pickup_no TEXT, item_id INTEGER, recall INTEGER NOT NULL DEFAULT 0, create_time TEXT)",

            // ---------------------------------------------------------------- 会员
            "CREATE TABLE IF NOT EXISTS member_categories (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, discount REAL NOT NULL DEFAULT 100, use_member_price INTEGER NOT NULL DEFAULT 0, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS members (id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL UNIQUE, name TEXT, category TEXT, points REAL NOT NULL DEFAULT 0, balance REAL NOT NULL DEFAULT 0, total_amount REAL NOT NULL DEFAULT 0, visit_count INTEGER NOT NULL DEFAULT 0, last_visit TEXT, reg_source TEXT, reg_operator TEXT, remark TEXT, create_time TEXT, update_time TEXT)",
            "CREATE TABLE IF NOT EXISTS points_flow (id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL, chg REAL NOT NULL DEFAULT 0, reason TEXT, biz_no TEXT, operator TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS balance_flow (id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL, chg REAL NOT NULL DEFAULT 0, reason TEXT, biz_no TEXT, operator TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS recharges (id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL, amount REAL NOT NULL DEFAULT 0, gift REAL NOT NULL DEFAULT 0, pay_method TEXT, operator TEXT, shift_no TEXT, create_time TEXT)",
            "CREATE TABLE IF NOT EXISTS rules (id INTEGER PRIMARY KEY AUTOINCREMENT, rule_type TEXT NOT NULL, param1 TEXT, param2 TEXT, enabled INTEGER NOT NULL DEFAULT 1)",
            "CREATE TABLE IF NOT EXISTS coupons (id INTEGER PRIMARY KEY AUTOINCREMENT, code TEXT NOT NULL, name TEXT, type TEXT, value REAL NOT NULL DEFAULT 0, min_amount REAL NOT NULL DEFAULT 0, valid_from TEXT, valid_to TEXT, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT)",
        };
    }
}
