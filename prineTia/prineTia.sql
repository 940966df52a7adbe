-- Schema of the engine's configuration database prineTia.db: sqlite3 prineTia.db < prineTia.sql
create table info (name text primary key, value text, description text);
create table module (enabled integer not null default 1, ordinal integer not null default 0, module_type text not null, module_subtype text, module_name text not null unique, parent_module_name text, image_name text, ui_image_name text, ui_display_name text, module_uid text not null unique, description text);
create table param (module_name text not null, name text not null, value text, description text, unique (module_name, name));
create table param_default (module_type text not null, module_subtype text not null default '*', name text not null, value text, description text);
create table route (enabled integer not null default 1, src_module_name text not null, dst_module_name text not null, description text);
create table module_filter (enabled integer not null default 1, dataserver_name text not null, module_name text not null, description text);
create table map (map_id integer primary key autoincrement, enabled integer not null default 1, module_name text, map_type text, src_code text, dst_code text, dst_description text, dst_units text);
create table HL7Rules (rule_id integer primary key autoincrement, module_name text, rule_command text, rule_segment1 text, rule_field1 text, rule_comp1 text, rule_scomp1 text, rule_value1 text, rule_segment2 text, rule_field2 text, rule_comp2 text, rule_scomp2 text, rule_value2 text);
insert into info values ('schema_version', '1', 'version of this schema');
