-- The plainest seed to sign in and try every job: head office (1) with a repair center (2) and a
-- service shop (3) under it; sign in with user 1 (head office), 2 (center) or 3 (shop).
INSERT INTO SYS_ORGANIZATION VALUES (1, NULL, '01', '总部', 'ZGS'), (2, 1, '03', '维修中心一', 'ZX01'), (3, 2, '05', '维修站一', 'WZ01');
INSERT INTO UR_USERS VALUES (1, '总部管理员', 1), (2, '中心管理员', 2), (3, '维修站管理员', 3), (4, '中心财务', 2), (5, '维修站配件经理', 3);
INSERT INTO UR_PART VALUES (1, '配件管理'), (6010, '财务'), (7010, '配件销售');
INSERT INTO UR_USERS_PART VALUES (1, 1), (2, 1), (3, 1), (4, 6010), (5, 7010);
INSERT INTO UR_PART_RIGHT VALUES (1, '152', '06'), (1, '152', '07'), (1, '187', '02'), (1, '187', '06');

INSERT INTO CD_BILL_TYPE VALUES (5, '维修中心配件申请'), (13, '维修站配件申请'), (17, '总部代申请'), (19, '维修中心旧件返还'), (24, '维修站旧件返还');
INSERT INTO CD_SEND_BILL_STATUS VALUES ('01', '已发货'), ('02', '中心已接收'), ('03', '中心已发放'), ('04', '已收货');
INSERT INTO CD_SEND_MODE VALUES ('01', '汽运'), ('02', '快递');
INSERT INTO CD_FITTINGS_POSITION VALUES ('A1', '一号货位'), ('B1', '二号货位');
INSERT INTO CD_FITTINGS_COLOR VALUES ('01', '白色'), ('02', '灰色');

INSERT INTO SYS_PRODUCT_CATEGORY VALUES (1, 2101, '冰箱'), (2, 98, '空调'), (3, 50, '洗衣机');
INSERT INTO SYS_FITTINGS VALUES
  ('P001', '压缩机', '01', 'A1', 100, 110, 120, '', 1, NULL),
  ('P002', '门封条', '02', 'A1', 20, 22, 25, '', 1, NULL),
  ('P003', '电机', '01', 'B1', 50, 55, 60, '', 2, NULL),
  ('P004', '排水泵', '01', 'B1', 30, 33, 35, '', 3, NULL),
  ('P009', '旧压缩机', '01', 'A1', 90, 95, 100, '', 1, 'P001'),
  ('P005', '温控器', '01', NULL, 10, 11, 12, '', 3, NULL);

INSERT INTO ST_STOCK_TRACK_HEAD VALUES (1, 'P001', 100), (1, 'P002', 5), (1, 'P003', 40), (1, 'P004', 0), (1, 'P005', 20);
INSERT INTO ST_STOCK_TRACK_CENTER_NEW VALUES (2, 'P001', 3);
INSERT INTO ST_STOCK_TRACK_CENTER_OLD VALUES (2, 'P001', 10);
INSERT INTO ST_STOCK_TRACK_SHOP_OLD VALUES (3, 'P002', 10);
INSERT INTO ST_MONEY_LIMIT VALUES (2, 100000), (3, 50000);
INSERT INTO EB_REPAIR VALUES ('1001', 3), ('1002', 3), ('2001', 2);
