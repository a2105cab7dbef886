-- Sample data standing for what the rest of the site creates: members, projects, rewards and one backing.
INSERT INTO "User" VALUES (1, '阿杰', 'owner@example.com', 0, 0);
INSERT INTO "User" VALUES (2, '小明', 'xiaoming@example.com', 1000, 0);
INSERT INTO "User" VALUES (3, '小红', 'xiaohong@example.com', 800, 1);
INSERT INTO "User" VALUES (4, '小刚', 'xiaogang@example.com', 500, 1);
INSERT INTO Project VALUES (1, 1, '太阳能台灯', 'NORMAL', '2027-03-31 00:00:00', 'P2026', 3, '感谢您的支持，台灯将在项目成功后寄出。', '您已取消对太阳能台灯的支持。');
INSERT INTO Project VALUES (2, 1, '旧书回收计划', 'SUCCESS', '2026-06-30 00:00:00', 'P2025', 5, '谢谢支持。', '已取消。');
INSERT INTO ProjectReward VALUES (1, 1, 50, '一盏太阳能台灯', 100);
INSERT INTO ProjectReward VALUES (2, 1, 200, '台灯礼盒（限量一份）', 1);
INSERT INTO ProjectReward VALUES (3, 2, 20, '一本旧书', NULL);
INSERT INTO ProjectBack VALUES (1, 1, 3, 2, 200, 'NORMAL', '2026-12-01 10:00:00');
INSERT INTO ProjectNoticeSubscribe VALUES (1, 3, '2026-12-01 10:00:00');
INSERT INTO UserTransaction VALUES ('0b0c5a52-5c4e-4d7e-9a34-4a1c2b3d4e5f', 3, 1, '太阳能台灯', 200, 'EXPENSE', 'NORMAL', 'BACK', NULL, '小红', '2026-12-01 10:00:00');
