-- Stand-in tables of BRIVOVIK's exchangers and their exports, and of the chats with their target groups and the Microsoft Teams chats' members.
alter table users add column if not exists is_admin boolean not null default false;
alter table users add column if not exists azure_id text;

create table exchangers (
  qualification_id uuid references qualifications on delete cascade,
  codeKey text not null,
  exchangerType text not null default 'Tpm',
  isActive boolean,
  is_running boolean not null default false
);

create table exchanger_exports (
  qualification_id uuid,
  codeKey text,
  user_id int,
  educationTime int,
  exported_by int,
  exported timestamp not null default localtimestamp
);

create table chats (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, teams_chat_id text, deleted timestamp);

create table chat_target_groups (chat_id uuid references chats on delete cascade, target_group_id uuid);

create table target_group_members (target_group_id uuid, user_id int references users on delete cascade, added timestamp not null default localtimestamp, removed timestamp);

create table teams_chat_members (teams_chat_id text, azure_id text);
