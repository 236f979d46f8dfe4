-- The job queue: each row is one run of a job for the service with that process id.
create table jobs (
  id uuid primary key default gen_random_uuid(),
  name text not null,
  imageName text,
  typeName text,
  parameters text,
  warnTimeSpan int not null default 0,
  errorTimeSpan int not null default 0,
  jobType int not null default 0,              -- 0 TypeJob, 1 ExeJob
  processId int not null default 1,
  dueDate timestamp not null default localtimestamp,
  startedAt timestamp,
  finishedAt timestamp,
  resultCode int,
  resultMessage text,
  durationMilliseconds bigint
);

-- The next due job for the process, marked taken so that it is not returned again.
create function sp_GetNextJobToExecute(processId int) returns setof jobs language sql as $$
  update jobs set startedAt = localtimestamp
  where id = (select id from jobs
              where jobs.processId = sp_GetNextJobToExecute.processId and startedAt is null and dueDate <= localtimestamp
              order by dueDate limit 1 for update skip locked)
  returning *;
$$;

create function sp_SetJobResult(id uuid, resultCode int, resultMessage text, durationMilliseconds bigint default null) returns void language sql as $$
  update jobs set resultCode = sp_SetJobResult.resultCode, resultMessage = sp_SetJobResult.resultMessage,
    durationMilliseconds = sp_SetJobResult.durationMilliseconds, finishedAt = localtimestamp
  where jobs.id = sp_SetJobResult.id;
$$;

-- The database's statistics upkeep (VACUUM can't run inside a function; ANALYZE can).
create function sp_SystemIndexMaintenance() returns void language plpgsql as $$
begin
  analyze;
end;
$$;
