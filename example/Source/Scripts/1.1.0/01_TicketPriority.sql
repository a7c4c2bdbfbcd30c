ALTER TABLE Ticket ADD COLUMN Priority int not null default 0;
