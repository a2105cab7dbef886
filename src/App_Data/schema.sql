-- Tables carry the model classes' names and columns their properties' names.
CREATE TABLE "User" (UserID INTEGER PRIMARY KEY, NickName TEXT, Email TEXT, Balance DECIMAL NOT NULL DEFAULT 0, QuasaLia BOOLEAN NOT NULL DEFAULT 0);
CREATE TABLE Project (ProjectID INTEGER PRIMARY KEY, UserID INTEGER NOT NULL, ProjectName TEXT, Status TEXT, DueDate DATETIME, CreationCode TEXT, CategoryID INTEGER, BackEmail TEXT, CancelEmail TEXT);
CREATE TABLE ProjectReward (RewardID INTEGER PRIMARY KEY, ProjectID INTEGER NOT NULL, Amount DECIMAL, Description TEXT, Quantity INTEGER);
CREATE TABLE ProjectBack (BackID INTEGER PRIMARY KEY, ProjectID INTEGER, UserID INTEGER, RewardID INTEGER, Amount DECIMAL, Status TEXT, BackTime DATETIME);
CREATE TABLE ProjectNoticeSubscribe (ProjectID INTEGER, UserID INTEGER, CreatedTime DATETIME);
CREATE TABLE Active (ActiveTypeId INTEGER, UserId INTEGER, ProjectId INTEGER, OccurDate DATETIME);
CREATE TABLE Message ("From" INTEGER, "To" INTEGER, ProjectId INTEGER, ProposalId INTEGER, Content TEXT, MsgCategory TEXT, Status TEXT, CreatedBy TEXT, CreatedTime DATETIME);
CREATE TABLE UserTransaction (TransactionID TEXT PRIMARY KEY, UserID INTEGER, ProjectID INTEGER, ProjectName TEXT, Amount DECIMAL, TransactionCategory TEXT, TransactionStatus TEXT, TransactionType TEXT, Remark TEXT, CreatedBy TEXT, CreateTime DATETIME);
