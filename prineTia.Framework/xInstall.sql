-- Schema of the install catalogue xInstall.db (InstallDb): sqlite3 xInstall.db < xInstall.sql
create table imodules (module_pn text, module_root text primary key, module_type text, image_name text, description text, ui_image_name text, ui_display_name text, module_descr text);
create table iparam (module_root text not null, name text not null, value_type text, value text, description text);
create table imap (module_root text not null, map_type text, src_code text, dst_code text, dst_description text, dst_units text, dest_dp integer);
create table connectors (internal_type text, module_subtype text, image_name text);
