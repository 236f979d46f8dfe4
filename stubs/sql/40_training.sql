-- Stand-in tables of the platform's trainings: titles, events, seats, bookings, notifications, trainers, feedback.
create table organisation_units (id uuid primary key default gen_random_uuid(), mandator_id uuid references mandators on delete cascade, name text);

alter table users add column organisationUnit_id uuid;
alter table mails add column if not exists user_id int, add column if not exists source_id uuid;

create table training_titles (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid references mandators on delete cascade,
  title text,
  titleForLearners text,
  tag text,
  workflow int not null default 0,
  endFeedbackReminderMonths int,
  eventFeedbackStartWeeks int not null default 0,
  eventFeedbackEndMonths int
);

create table trainings (
  id uuid primary key default gen_random_uuid(),
  trainingTitle_id uuid not null references training_titles on delete cascade,
  mandator_id uuid references mandators on delete cascade,
  startDate timestamp not null,
  endDate timestamp,
  isVirtual boolean not null default false,
  isMSTeams boolean not null default false,
  isHybrid boolean not null default false,
  organizer_id uuid,
  emailReminderHours int not null default 0,
  seatCount int not null default 0
);

create table training_seats (
  training_id uuid references trainings on delete cascade,
  mandator_id uuid references mandators on delete cascade,
  organisationUnit_id uuid not null,
  seatCount int not null default 0,
  releasedSeats int not null default 0
);

create table training_users (
  training_id uuid references trainings on delete cascade,
  user_id int references users on delete cascade,
  status int not null default 2,
  attendance int,
  participated boolean not null default false,
  nights int not null default 0,
  expectation text
);

create table training_notifications (
  training_id uuid references trainings on delete cascade,
  mandator_id uuid references mandators on delete cascade,
  notificationType_id int not null,
  handled timestamp,
  done boolean not null default false
);

create table trainers (id uuid primary key default gen_random_uuid(), user_id int, firstname text, lastname text, email text, language_id int);

create table training_trainers (training_id uuid references trainings on delete cascade, trainer_id uuid references trainers on delete cascade, nights int not null default 0);

create table training_feedback (
  training_id uuid references trainings on delete cascade,
  trainer_id uuid,
  user_id int,
  rating int,
  comment text,
  completed timestamp not null default localtimestamp
);

create table training_tests (training_id uuid references trainings on delete cascade, item_id uuid references items on delete cascade);

create table training_preconditions (trainingTitle_id uuid references training_titles on delete cascade, item_id uuid references items on delete cascade);

create table training_reservations (trainingTitle_id uuid references training_titles on delete cascade, user_id int references users on delete cascade);

create table annotations (
  id uuid primary key default gen_random_uuid(),
  mandator_id uuid references mandators on delete cascade,
  object_id uuid not null,
  annotationType_id int not null,
  file_id uuid,
  text text
);

insert into resource_strings (mandator_id, language_id, key, value) values
  (null, 1031, 'MailTemplate.AdminTool.Placeholder.Content.MandatorString', '<b>{0}</b>'),
  (null, 1031, 'MailTemplate.AdminTool.Placeholder.Content.MandatorsSeatsDetails', 'Plätze: {0}, gebucht: {1}, frei: {2}<br />'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.UserList.Mail.Body.PARTICIPATION.Feedback', 'Feedback zu {0}'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Title', '{0}, {1} - {2}'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.UserList.ParticipantList', 'Teilnehmerliste'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.UserList.ParticipantExpectations', 'Erwartungen'),
  (null, 1031, 'AdminURLs.AdminTrainingEventEditNights.ExportFile', 'Übernachtungen'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Label', 'Teilnehmer'),
  (null, 1031, 'AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Trainers.Label', 'Trainer'),
  (null, 1031, 'AdminTool.General.Lists.Caption.Trainers', 'Trainer'),
  (null, 1031, 'AdminTool.General.Caption.Tag2', 'Tag'),
  (null, 1031, 'MailTemplate.Placeholder.DateRange.SameDay', '{0:dd.MM.yyyy}, {0:HH:mm} - {1:HH:mm}'),
  (null, 1031, 'MailTemplate.Placeholder.DateRange.Days', '{0:dd.MM.yyyy HH:mm} - {1:dd.MM.yyyy HH:mm}'),
  (null, 1033, 'MailTemplate.Placeholder.DateRange.SameDay', '{0:MM/dd/yyyy}, {0:h:mm tt} - {1:h:mm tt}'),
  (null, 1033, 'MailTemplate.Placeholder.DateRange.Days', '{0:MM/dd/yyyy h:mm tt} - {1:MM/dd/yyyy h:mm tt}');
