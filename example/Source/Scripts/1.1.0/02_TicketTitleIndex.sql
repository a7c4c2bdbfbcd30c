CREATE INDEX IX_Ticket_Title ON Ticket (Title);
