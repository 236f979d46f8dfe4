-- Stand-in tables of the maintenance jobs: status history, login and action logs, target groups and their rules (each: a users column and an ilike pattern; the members: 60_external.sql's target_group_members), configuration, Azure's directory users per app id, test-session statistics.
create table user_status_history (
  user_id int references users on delete cascade,
  item_id uuid,
  status int not null,
  changed timestamp not null default localtimestamp,
  marked_deleted boolean not null default false
);

create table login_log (mandator_id uuid references mandators on delete cascade, user_id int, created timestamp not null default localtimestamp);

create table action_log (mandator_id uuid references mandators on delete cascade, user_id int, action text, created timestamp not null default localtimestamp);

create table target_groups (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, name text not null);

create table target_group_rules (target_group_id uuid references target_groups on delete cascade, attribute text not null, pattern text not null);

create table configuration (mandator_id uuid references mandators on delete cascade, key text not null, value text);

alter table users add column if not exists azure_id text;

create table azure_directory_users (app_id text not null, azure_id text not null, logon text not null, firstname text, lastname text, email text);

alter table test_sessions add column points int, add column max_points int, add column stats_created timestamp;

create table test_session_answers (test_session_id uuid references test_sessions on delete cascade, question_id uuid not null, points int not null, max_points int not null);

create table test_question_stats (test_session_id uuid references test_sessions on delete cascade, question_id uuid not null, points int not null, max_points int not null);
