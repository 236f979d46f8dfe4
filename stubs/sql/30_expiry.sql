-- Stand-in columns and tables of the platform's item expiry: certification periods, alerts, requalification, calendar-yearly periods, the recertification cache.
alter table items
  add column certificationType int,
  add column certificationMonths int,
  add column certYearlyStartYear smallint,
  add column certYearlyInterval smallint,
  add column firstAlertDays int,
  add column finalAlertDays int,
  add column managerReminderRecipients int,
  add column firstReminderVariantTemplate_id uuid,
  add column secondReminderVariantTemplate_id uuid,
  add column expirationReminderVariantTemplate_id uuid,
  add column qualification_id uuid,
  add column requalificationMonths int;

alter table user_items
  add column certifiedDate timestamp,
  add column expirationDate timestamp,
  add column overrideAlertSentDate timestamp,
  add column overrideFinalAlertSentDate timestamp,
  add column overrideDate timestamp,
  add column statusChangeReason int,
  add column statusChangedBy int,
  add column excludeFromAlert boolean not null default false,
  add column lastScoreDate timestamp,
  add column readyForNewScore boolean not null default false;

create table user_item_assignments (user_id int, item_id uuid, module_id uuid, processed timestamp);

create table certification_history (user_id int, item_id uuid, certifiedDate timestamp, expirationDate timestamp);

create table learning_status_quota (item_id uuid, passed int, total int);

create table recertification_overview_cache (
  mandator_id uuid,
  user_id int,
  item_id uuid,
  certificationType int,
  status int,
  certifiedDate timestamp,
  expirationDate timestamp,
  created timestamp not null default localtimestamp
);
