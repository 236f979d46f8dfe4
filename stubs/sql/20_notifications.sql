-- Stand-in tables of the platform's notifications: module dates, ratings, qualification notifications, data exchange areas, appointments.
alter table mails add column if not exists user_id int, add column if not exists source_id uuid;
alter table users add column if not exists internalId text, add column if not exists appointmentMailDate timestamp;
alter table items add column if not exists ratingEnabled boolean not null default false;
alter table qualifications add column if not exists targetTime int not null default 0, add column if not exists currentMinTime int not null default 0;

-- statusNotificationDate: when the learners get their status in the module; availableFrom/To: the module's items' availability.
alter table modules add column statusNotificationDate timestamp, add column availableFrom timestamp, add column availableTo timestamp;

create table item_ratings (user_id int, item_id uuid, rating int not null, created timestamp not null default localtimestamp);

-- A qualification notification: from sendDate on, the users below the qualification's target get the template.
create table qualification_notifications (
  id uuid primary key default gen_random_uuid(),
  qualification_id uuid references qualifications on delete cascade,
  mailTemplateCodekey text not null,
  sendDate timestamp not null default localtimestamp
);

create table data_exchange_areas (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, name text not null);

create table data_exchange_files (
  id uuid primary key default gen_random_uuid(),
  area_id uuid references data_exchange_areas on delete cascade,
  name text not null,
  created timestamp not null default localtimestamp,
  createdBy int,
  modified timestamp,
  modifiedBy int
);

-- The users who get the daily mail of an area's new and changed files.
create table data_exchange_subscribers (area_id uuid references data_exchange_areas on delete cascade, user_id int references users on delete cascade);

-- An appointment is due for a reminder reminderDays before its start.
create table appointments (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid references mandators on delete cascade,
  type text not null default 'Appointment',
  title text not null,
  description text,
  location text,
  url text,
  startDate timestamp not null,
  endDate timestamp,
  reminderDays int not null default 1
);

create table appointment_users (appointment_id uuid references appointments on delete cascade, user_id int references users on delete cascade);
