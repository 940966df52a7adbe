-- A small portal with two client schemas and the xLab schema, for the clean-up (065) and backup (001) runs.
-- Open samples (order status 'O') with no xLab order: A100 (patient 1 of clinic_a, who also has
-- the collected sample A101), B100 and B200 (xLab knows B200 but has no order for it).
DROP DATABASE IF EXISTS portal;
DROP DATABASE IF EXISTS clinic_a;
DROP DATABASE IF EXISTS clinic_b;
DROP DATABASE IF EXISTS xLab;

CREATE DATABASE portal;
CREATE TABLE portal.clients (db_name VARCHAR(64) PRIMARY KEY);
INSERT INTO portal.clients VALUES ('_Def'), ('clinic_a'), ('clinic_b');

CREATE DATABASE xLab;
CREATE TABLE xLab.samples (s_id INT PRIMARY KEY, s_accno VARCHAR(20));
CREATE TABLE xLab.orders (o_id INT PRIMARY KEY, o_sid INT);
INSERT INTO xLab.samples VALUES (1, 'A200'), (2, 'B200'), (3, 'B300');
INSERT INTO xLab.orders VALUES (1, 1), (2, 3);

CREATE DATABASE clinic_a;
CREATE TABLE clinic_a.patient (patient_id INT PRIMARY KEY, patient_mrn VARCHAR(20), patient_dob DATE, patient_sex CHAR(1),
    patient_lname VARCHAR(40), patient_fname VARCHAR(40), patient_initial VARCHAR(4));
CREATE TABLE clinic_a.visit (idx INT PRIMARY KEY, room VARCHAR(10), ward VARCHAR(10));
CREATE TABLE clinic_a.sample (sid INT PRIMARY KEY, patient_id INT, visit_id INT, visit_rn VARCHAR(20), sample_id VARCHAR(20), dtcollected DATETIME);
CREATE TABLE clinic_a.systests (ts_id INT PRIMARY KEY, ts_code VARCHAR(10));
CREATE TABLE clinic_a.orders (id INT PRIMARY KEY, sample_sid INT, test INT, status CHAR(1));
INSERT INTO clinic_a.patient VALUES (1, 'MA1', '1970-01-02', 'M', 'Doe', 'John', NULL), (2, 'MA2', '1980-03-04', 'F', 'Roe', 'Jane', 'Q'),
    (3, 'MA3', '1990-05-06', 'F', 'Poe', 'Ann', NULL);
INSERT INTO clinic_a.visit VALUES (1, '101', 'East'), (2, '202', 'West');
INSERT INTO clinic_a.sample VALUES (1, 1, 1, 'VA1', 'A100', NULL), (2, 1, 1, 'VA1', 'A101', '2024-01-01 08:00'),
    (3, 2, 2, 'VA2', 'A200', NULL), (4, 3, 2, 'VA3', 'A300', '2024-01-02 09:00');
INSERT INTO clinic_a.systests VALUES (1, 'GLU'), (2, 'CBC');
INSERT INTO clinic_a.orders VALUES (1, 1, 1, 'O'), (2, 1, 2, 'O'), (3, 2, 1, 'C'), (4, 3, 1, 'O'), (5, 4, 2, 'V');

CREATE DATABASE clinic_b;
CREATE TABLE clinic_b.patient (patient_id INT PRIMARY KEY, patient_mrn VARCHAR(20), patient_dob DATE, patient_sex CHAR(1),
    patient_lname VARCHAR(40), patient_fname VARCHAR(40), patient_initial VARCHAR(4));
CREATE TABLE clinic_b.visit (idx INT PRIMARY KEY, room VARCHAR(10), ward VARCHAR(10));
CREATE TABLE clinic_b.sample (sid INT PRIMARY KEY, patient_id INT, visit_id INT, visit_rn VARCHAR(20), sample_id VARCHAR(20), dtcollected DATETIME);
CREATE TABLE clinic_b.systests (ts_id INT PRIMARY KEY, ts_code VARCHAR(10));
CREATE TABLE clinic_b.orders (id INT PRIMARY KEY, sample_sid INT, test INT, status CHAR(1));
INSERT INTO clinic_b.patient VALUES (1, 'MB1', '1975-07-08', 'M', 'Moe', 'Max', NULL), (2, 'MB2', '1985-09-10', 'F', 'Loe', 'Liz', NULL),
    (3, 'MB3', '1995-11-12', 'M', 'Koe', 'Kim', NULL);
INSERT INTO clinic_b.visit VALUES (1, '1', 'North');
INSERT INTO clinic_b.sample VALUES (1, 1, 1, 'VB1', 'B100', NULL), (2, 2, 1, 'VB2', 'B200', NULL), (3, 3, 1, 'VB3', 'B300', NULL);
INSERT INTO clinic_b.systests VALUES (1, 'TSH');
INSERT INTO clinic_b.orders VALUES (1, 1, 1, 'O'), (2, 2, 1, 'O'), (3, 3, 1, 'O');
