-- The notifications history: each mail that EmailJob sent (the mails and files tables are in 00_base.sql).
create table mail_notifications (
  mail_id uuid primary key,
  mandator_id uuid,
  mailTo text,
  mailCC text,
  mailBCC text,
  sender text,
  subject text,
  codekey text,
  sent timestamp not null default localtimestamp
);
