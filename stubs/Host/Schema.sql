-- The stand-in client database: one small schema with the tables and columns that the timeline
-- and tag SQL names. Times are local times.
create table DatabaseVersion (Version integer not null);
insert into DatabaseVersion (Version) values (1);
create table Sequence (Name text primary key, CurrentValue integer not null);
insert into Sequence (Name, CurrentValue) values ('Timestamp', 0);
create table Timeline (TimelineId integer primary key, TypeName text not null, DisplayName text, IsLocal integer not null default 1);
create table Folder (FolderId integer primary key, TimelineId integer not null, DisplayName text, UpdatedTimestamp integer not null default 0);
create table [Group] (GroupId integer primary key, TimelineId integer not null, DisplayName text, Color integer not null default 0,
  FolderId integer, UpdatedTimestamp integer not null default 0);
create table GroupList (GroupListId integer primary key, TimelineId integer not null, UpdatedTimestamp integer not null default 0);
create table GroupListItem (GroupListId integer not null, GroupId integer not null, DisplayOrder integer not null);
create table Activity (ActivityId integer primary key, TimelineId integer not null, DisplayName text,
  StartLocalTime datetime not null, EndLocalTime datetime not null, GroupId integer, GroupListId integer, TextData text,
  UpdatedTimestamp integer not null default 0);
create table DeletedEntity (EntityId integer not null, EntityType text not null, TimelineId integer not null, DeletedTimestamp integer not null);
create table Document (DocumentId integer primary key, DocumentType text not null, Data text);
