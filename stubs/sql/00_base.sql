-- Stand-in tables of the platform's mandators, their settings, users and resource strings.
create table mandators (
  id uuid primary key default gen_random_uuid(),
  name text not null,
  is_deleted boolean not null default false,
  delete_requested boolean not null default false
);

-- mandator_id null: the default for all mandators
create table mandator_settings (mandator_id uuid references mandators on delete cascade, key text not null, value text);

create table users (
  id int primary key,
  mandator_id uuid references mandators on delete cascade,
  logon text,
  firstname text,
  lastname text,
  email text,
  business_email text,
  language_id int not null default 1031,
  gender int not null default 0,
  is_locked boolean not null default false,
  status int not null default 1,
  resigned_date timestamp,
  manager_id int
);

-- mandator_id null: the default strings for all mandators
create table resource_strings (mandator_id uuid references mandators on delete cascade, language_id int not null, key text not null, value text not null);

insert into resource_strings (mandator_id, language_id, key, value) values
  (null, 1031, 'ShortDateTimeFormatString', 'dd.MM.yyyy HH:mm'),
  (null, 1031, 'ShortDateFormatString', 'dd.MM.yyyy'),
  (null, 1033, 'ShortDateTimeFormatString', 'MM/dd/yyyy h:mm tt'),
  (null, 1033, 'ShortDateFormatString', 'MM/dd/yyyy');

-- The mails that EmailJob sends: queued by the mail composition, taken by a process, marked with their result.
create table mails (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid,
  codekey text,
  mailTo text,
  mailFrom text,
  mailFromFriendlyName text,
  mailCC text,
  mailBCC text,
  subject text,
  body text,
  alternateViewMIME text,
  alternateViewContents text,
  attachmentIds text,          -- comma-separated file ids
  additionalHeaders text,
  created timestamp not null default localtimestamp,
  processId int,
  resultCode int,
  resultMessage text
);

create table files (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid,
  filename text not null,
  mimeType text not null default 'application/octet-stream',
  filedata bytea not null,
  created timestamp not null default localtimestamp
);

-- Mail templates: a base template for a code key and language, or a variant of a base template (base_codekey).
create table mail_templates (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid,
  codekey text not null,
  language_id int not null default 1031,
  subject text not null,
  body text not null,
  base_codekey text
);

create table items (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid references mandators on delete cascade,
  title text,
  titleForLearners text,
  itemType_id int not null default 0
);

create table modules (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, title text);

create table module_items (module_id uuid references modules on delete cascade, item_id uuid references items on delete cascade, isOptional boolean not null default false);

-- A user's item: status is the ProgressState.
create table user_items (user_id int references users on delete cascade, item_id uuid references items on delete cascade, module_id uuid, status int not null default 0);

-- Marks of the notifications that were handled, so that they are not sent again.
create table user_notifications (user_id int, object_id uuid, notificationType int, handled timestamp not null default localtimestamp);

create table qualifications (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, name text not null);

-- A user's qualification: educationTime is the user's education time in minutes.
create table user_qualifications (user_id int references users on delete cascade, qualification_id uuid references qualifications on delete cascade, educationTime int not null default 0);

-- Test sessions: state is TestSession.TestSessionState (0 open, 1 closing, 2 closed).
create table test_sessions (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid,
  user_id int,
  item_id uuid,
  state int not null default 0,
  started timestamp not null default localtimestamp
);
