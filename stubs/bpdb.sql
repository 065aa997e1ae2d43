-- Stand-in for the appliance's database bpdb: only the tables that elkcollect's queries read.
CREATE SCHEMA IF NOT EXISTS bp;
CREATE TABLE IF NOT EXISTS bp.vmware_esx_servers (num_cpu_sockets integer);
CREATE TABLE IF NOT EXISTS bp.backups_hash_values (id bigint);
