CREATE TABLE Ticket (TicketId serial primary key, Title varchar(200) not null);
