-- The tables the service reads and writes; PostgreSQL stands in for SQL Server here.
CREATE TABLE IF NOT EXISTS Settings (
	DefaultCultureInfo text,
	SmtpServer text NOT NULL DEFAULT 'localhost',
	SmtpPort int NOT NULL DEFAULT 25,
	FromAddress text NOT NULL DEFAULT 'ontime@localhost',
	EmailQueueMaxSendAttempts int NOT NULL DEFAULT 5
);
INSERT INTO Settings (SmtpPort) SELECT 25 WHERE NOT EXISTS (SELECT 1 FROM Settings);
CREATE TABLE IF NOT EXISTS EmailAccount (
	EmailAccountId serial PRIMARY KEY,
	Pop3Server text,
	Pop3Port int NOT NULL DEFAULT 110,
	UserName text,
	Password text,
	LockDateTime timestamp,
	LastCheckDateTime timestamp
);
CREATE TABLE IF NOT EXISTS IncomingEmail (
	IncomingEmailId serial PRIMARY KEY,
	EmailAccountId int REFERENCES EmailAccount,
	Sender text,
	Subject text,
	Body text,
	ReceivedDateTime timestamp
);
CREATE TABLE IF NOT EXISTS EmailQueue (
	EmailId serial PRIMARY KEY,
	MessageXml text,
	SendAttachments boolean NOT NULL DEFAULT true,
	NumAttempts int NOT NULL DEFAULT 0,
	Locked boolean NOT NULL DEFAULT false,
	LastAttemptDateTime timestamp
);
CREATE TABLE IF NOT EXISTS Notification (
	NotificationId serial PRIMARY KEY,
	ScheduleTime time NOT NULL,
	LastRefreshDateTime timestamp NOT NULL,
	Locked boolean NOT NULL DEFAULT false,
	Recipients text[] NOT NULL,
	Subject text,
	Body text
);
CREATE TABLE IF NOT EXISTS NotificationQueueItem (
	NotificationQueueItemId serial PRIMARY KEY,
	NotificationId int REFERENCES Notification,
	IsLocked boolean NOT NULL DEFAULT false,
	WasFired boolean NOT NULL DEFAULT false,
	WasRun boolean NOT NULL DEFAULT false,
	NotificationResults text[] NOT NULL DEFAULT '{}'
);
