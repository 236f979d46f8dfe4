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
