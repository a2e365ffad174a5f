-- Stand-in for the other system's Firebird database that the Iskra code reads (src/Iskra): the plainest
-- schema of its three tables, columns in the order that SELECT * hands them to the code. Times are local.
-- LASTVAL_TBL: the latest value of each code (IskraServer.ReadThreadProcess reads columns 0, 1, 2).
CREATE TABLE LASTVAL_TBL (SDATE TIMESTAMP, SCODE INTEGER, SVALUE DOUBLE PRECISION);
-- DETAIL_TBL: the history of each code (IskraChannel.AdviseAnswerThread reads columns 0 and 2).
CREATE TABLE DETAIL_TBL (SDATE TIMESTAMP, SCODE INTEGER, SVALUE DOUBLE PRECISION);
-- OCONTROL_TBL: the list of codes with their names (IskraServer.Start reads columns 0 and 2).
CREATE TABLE OCONTROL_TBL (SCODE INTEGER, SGROUP INTEGER, SNAME VARCHAR(100) CHARACTER SET WIN1251);
