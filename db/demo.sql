-- Demo data: three accounts, the Project entity with its fields, roles, views and forms, and
-- the metadata the handlers serve. Passwords: admin/admin, ivanov/ivanov123, petrov/petrov123,
-- kozlov/kozlov123
-- (hash = base64 of SHA-256 over password + salt). No licence: none can be made.
INSERT INTO Account (AccountId, Account, FullName, Email, Enabled, Lang) VALUES
  (1, 'admin', 'Администратор', 'admin@example.test', 1, 'ru'),
  (2, 'ivanov', 'Иванов Иван', 'ivanov@example.test', 1, 'ru'),
  (3, 'petrov', 'Petrov Petr', 'petrov@example.test', 1, 'en'),
  (4, 'sidorov', 'Сидоров Сидор', NULL, 0, 'ru'),
  (5, 'kozlov', 'Козлов Кирилл', 'kozlov@example.test', 1, 'ru');
INSERT INTO [User] (UserId, Password, PasswordHash, PasswordSalt, IsFunctionalAdministrator) VALUES
  (1, 'admin', 'oQoSLZ6zsY9YVaSbQAroWiCjeOf0vDAxWrk+BYFr1Ew=', 'Qz7!salt#A1b2C3d', 1),
  (2, 'ivanov123', 'lXg6TgkiKrmgkZQjkE4bP/w0ffKWJWvpWzbAft7LAj8=', 'iV9%k3Jh5Gf7Ds1A', 0),
  (3, NULL, 'L1zXTvujsV2SGcrREwkAx9bi9W5me9uHDOq6rAkHv8k=', 'pT4$s8Lm0Nq2Rv6W', 0),
  (4, 'sidorov', NULL, NULL, 0),
  (5, 'kozlov123', 'gIzmV2qMl6KayfZPTDSTueltCAYE8UFDAIsSan26mCk=', 'kF2@w7Yr4Tz9Bx3E', 0);
INSERT INTO Deputy (AccountId, DeputyId, BeginDate, EndDate) VALUES (2, 3, '2026-01-01 00:00:00', '2030-12-31 00:00:00');

INSERT INTO Translation (Name, Lang, Value) VALUES
  ('##Project##', 'ru', 'Проект'), ('##Project##', 'en', 'Project'),
  ('##Projects##', 'ru', 'Проекты'), ('##Projects##', 'en', 'Projects'),
  ('##ProjectName##', 'ru', 'Наименование'), ('##ProjectName##', 'en', 'Name');
INSERT INTO StoredProcedure (Name, Body) VALUES
  ('sp_Map_Translation', 'SELECT DISTINCT Name FROM Translation'),
  ('sp_FindAll', 'SELECT ''entity'' AS __type__, ProjectId AS Id, Name, Code FROM Project WHERE Name LIKE ''%'' || @Text || ''%'' LIMIT @MaxCount');

INSERT INTO MetaSetting (Name, Value) VALUES
  ('Title', 'Демо: управление проектами'), ('Version', '1.0.0'),
  ('CardCSS', '.card-title { font-weight: bold; }'), ('CardJS', 'var cardHint = "##ViewAdd##";'),
  ('ViewCSS', '.view-row { padding: 2px; }'), ('ViewJS', 'var viewHint = "##ViewRefresh##";');

INSERT INTO ProjectStatus (StatusId, Name) VALUES (1, 'Планирование'), (2, 'Исполнение'), (3, 'Закрыт');
-- The life cycle of a project: its phases, point templates, document slots and phase rules.
INSERT INTO ActivityPhase (ActivityPhaseId, EntityId, Name, Position, IsArchive, Tooltip) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 'Инициация', 1, 0, 'Устав и команда'),
  (2, '11111111-0000-0000-0000-000000000001', 'Планирование', 2, 0, 'Смета'),
  (3, '11111111-0000-0000-0000-000000000001', 'Исполнение', 3, 0, 'Работы'),
  (4, '11111111-0000-0000-0000-000000000001', 'Архив', 4, 1, NULL);
INSERT INTO Project (ProjectId, Name, Code, Budget, StartDate, StatusId, ActivityPhaseId) VALUES
  (1, 'Строительство склада', 'PRJ-001', 1500000, '2026-02-01 00:00:00', 2, 3),
  (2, 'Внедрение CRM', 'PRJ-002', 420000.5, '2026-03-15 00:00:00', 1, 1),
  (3, 'Ремонт офиса', 'PRJ-003', 99000, '2025-11-20 00:00:00', 3, 4);
INSERT INTO ActivityPhaseDate (ActivityId, ActivityPhaseId, PlanDate, FactDate) VALUES
  (1, 1, '2026-02-01 00:00:00', '2026-02-03 00:00:00'), (1, 2, '2026-02-15 00:00:00', '2026-02-20 00:00:00'), (1, 3, '2026-06-01 00:00:00', NULL);
INSERT INTO PointTemplate (PointTemplateId, EntityId, ActivityPhaseId, Name, IsRequired) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 1, 'Утверждение устава', 1),
  (2, '11111111-0000-0000-0000-000000000001', 2, 'Смета утверждена', 1),
  (3, '11111111-0000-0000-0000-000000000001', 3, 'Приёмка работ', 1);
INSERT INTO Point (PointId, ActivityId, PointTemplateId, Name, IsFinished, FinishDate) VALUES
  (1, 1, 1, 'Устав', 1, '2026-02-03 00:00:00'), (2, 1, 2, 'Смета', 1, '2026-02-20 00:00:00'), (3, 1, 3, 'Приёмка', 0, NULL);
INSERT INTO Document (DocumentId, EntityId, Name, Identifier, Position, IsFile, IsLink) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 'Устав проекта', 'Charter', 1, 1, 1), (2, '11111111-0000-0000-0000-000000000001', 'Смета', 'Estimate', 2, 1, 0),
  (3, '11111111-0000-0000-0000-000000000001', 'Договоры', 'Contracts', 3, 1, 1);
INSERT INTO DocumentPhase (DocumentId, ActivityPhaseId) VALUES (1, 1), (2, 2), (2, 3);
INSERT INTO FileExtension (Ext, Icon, MIME, IsDeprecated) VALUES
  ('pdf', 'icon-pdf', 'application/pdf', 0), ('txt', 'icon-text', 'text/plain', 0), ('exe', NULL, 'application/octet-stream', 1);
INSERT INTO DocumentFile (FileId, DocumentId, DataId, ActivityPhaseId, Name, Url, IsLink, Tags, CreationAuthorId, CreationDate) VALUES
  (1, 1, '1', 1, 'Устав склада', 'http://intranet.example.test/charter', 1, 'Москва', 2, '2026-02-02 00:00:00'),
  (2, 2, '1', 2, 'smeta.txt', '/asyst/api/file/get/dddddddd-0000-0000-0000-000000000001/smeta.txt', 0, 'Москва,Казань', 1, '2026-02-18 00:00:00');
INSERT INTO FileStorage (FileStorageId, FileId, Name, Ext, Body, LastModified) VALUES
  ('dddddddd-0000-0000-0000-000000000001', 2, 'smeta', '.txt', CAST('Смета: бетон 100 м3' AS BLOB), '2026-02-18 00:00:00');
INSERT INTO FileStorageVersion (FileStorageId, Version, Name, Ext, Body, CreationAuthorId, CreationDate) VALUES
  ('dddddddd-0000-0000-0000-000000000001', 1, 'smeta', '.txt', CAST('Смета: бетон 100 м3' AS BLOB), 1, '2026-02-18 00:00:00');
INSERT INTO Task (TaskId, ProjectId, Name) VALUES (1, 1, 'Заливка фундамента'), (2, 1, 'Монтаж кровли');

INSERT INTO MetaEntity (EntityId, Name, Title, ListTitle, EntityOwner, IsSystem, Kind, TableName, EntityIdFieldName, EntityDisplayFieldName, IsViewSampled, IsAccessMatrixVisible, IsViewHomeVisible, IsSearchable, DefaultViewId, EditFormId, ViewFormId) VALUES
  ('11111111-0000-0000-0000-000000000001', 'Project', '##Project##', 'Проекты', 'demo', 0, 0, 'Project', 'ProjectId', 'Name', 1, 1, 1, 1, '33333333-0000-0000-0000-000000000001', '44444444-0000-0000-0000-000000000001', '44444444-0000-0000-0000-000000000002'),
  ('11111111-0000-0000-0000-000000000002', 'ProjectStatus', 'Статус проекта', 'Статусы проектов', '', 0, 0, 'ProjectStatus', 'StatusId', 'Name', 0, 0, 0, 0, NULL, NULL, NULL),
  ('11111111-0000-0000-0000-000000000003', 'Task', 'Задача', 'Задачи', 'demo', 0, 0, 'Task', 'TaskId', 'Name', 0, 0, 0, 1, NULL, NULL, NULL),
  ('11111111-0000-0000-0000-000000000004', 'Account', 'Учётная запись', 'Учётные записи', '', 1, 0, 'Account', 'AccountId', 'FullName', 0, 0, 0, 0, NULL, NULL, NULL);
INSERT INTO MetaField (FieldId, EntityId, Name, PropertyName, Title, DataTypeName, IsVisible, IsComputed, IsRequired, DefaultValue, Position, PicklistQuery, PicklistValueField, PicklistNameField) VALUES
  ('22222222-0000-0000-0000-000000000001', '11111111-0000-0000-0000-000000000001', 'ProjectId', NULL, 'Ид', 'int', 0, 1, 0, NULL, 1, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000002', '11111111-0000-0000-0000-000000000001', 'Name', NULL, '##ProjectName##', 'nvarchar', 1, 0, 1, NULL, 2, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000003', '11111111-0000-0000-0000-000000000001', 'Code', NULL, 'Код', 'nvarchar', 1, 0, 0, 'PRJ-', 3, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000004', '11111111-0000-0000-0000-000000000001', 'Budget', NULL, 'Бюджет', 'float', 1, 0, 0, NULL, 4, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000005', '11111111-0000-0000-0000-000000000001', 'StartDate', NULL, 'Дата начала', 'datetime', 1, 0, 0, NULL, 5, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000006', '11111111-0000-0000-0000-000000000001', 'StatusId', 'Status', 'Статус', 'int', 1, 0, 0, '1', 6,
     'SELECT StatusId, Name, NULL AS ParentId FROM ProjectStatus ORDER BY StatusId', 'StatusId', 'Name'),
  ('22222222-0000-0000-0000-000000000007', '11111111-0000-0000-0000-000000000001', 'ActivityPhaseId', NULL, 'Фаза', 'int', 0, 0, 0, NULL, 7, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000011', '11111111-0000-0000-0000-000000000002', 'StatusId', NULL, 'Ид', 'int', 0, 1, 0, NULL, 1, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000012', '11111111-0000-0000-0000-000000000002', 'Name', NULL, 'Наименование', 'nvarchar', 1, 0, 1, NULL, 2, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000021', '11111111-0000-0000-0000-000000000003', 'TaskId', NULL, 'Ид', 'int', 0, 1, 0, NULL, 1, NULL, NULL, NULL),
  ('22222222-0000-0000-0000-000000000022', '11111111-0000-0000-0000-000000000003', 'ProjectId', NULL, 'Проект', 'int', 1, 0, 1, NULL, 2, 'SELECT ProjectId, Name FROM Project ORDER BY Name', NULL, NULL),
  ('22222222-0000-0000-0000-000000000023', '11111111-0000-0000-0000-000000000003', 'Name', NULL, 'Наименование', 'nvarchar', 1, 0, 1, NULL, 3, NULL, NULL, NULL);
INSERT INTO Role (RoleId, EntityId, Name, Identifier, Query) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 'Руководитель проекта', 'Manager', NULL),
  (2, '11111111-0000-0000-0000-000000000001', 'Команда', 'Team', 'SELECT AccountId, FullName FROM Account WHERE Enabled = 1 AND AccountId <> 1 ORDER BY FullName');
INSERT INTO RoleMember (EntityId, DataId, RoleId, AccountId) VALUES
  ('11111111-0000-0000-0000-000000000001', '1', 1, 2),
  ('11111111-0000-0000-0000-000000000001', '1', 2, 3),
  ('11111111-0000-0000-0000-000000000001', '2', 1, 3);

INSERT INTO MetaView (ViewId, EntityId, EditFormId, Name, Title, Position, IsVisible, Query, PreprocessFunction, IsWideString, IsInitiallyCollapsed, IsExtFilterVisible) VALUES
  ('33333333-0000-0000-0000-000000000001', '11111111-0000-0000-0000-000000000001', NULL, 'ProjectView', 'Проекты\Все проекты', 1, 1,
     'SELECT p.ProjectId, p.Name, p.Code, p.Budget, p.StartDate, s.Name AS Status FROM Project p LEFT JOIN ProjectStatus s ON s.StatusId = p.StatusId', 'function(data) { return data; }', 0, 0, 1),
  ('33333333-0000-0000-0000-000000000002', '11111111-0000-0000-0000-000000000001', NULL, 'ProjectBudgetView', 'Проекты\Бюджеты', 2, 1,
     'SELECT ProjectId, Name, Budget FROM Project WHERE Budget >= @MinBudget OR @MinBudget IS NULL', NULL, 1, 1, 0),
  ('33333333-0000-0000-0000-000000000003', NULL, NULL, 'AccountView', 'Пользователи', 3, 1, 'SELECT AccountId, Account, FullName FROM Account', NULL, 0, 0, 0);
INSERT INTO MetaViewColumn (ViewId, Name, Title, Position, Width, DataTypeKind, DisplayMask, Expression, Url, HtmlClass, EditField, IsVisible) VALUES
  ('33333333-0000-0000-0000-000000000001', 'ProjectId', 'Ид', 1, 50, 1, NULL, NULL, NULL, NULL, 'ProjectId', 0),
  ('33333333-0000-0000-0000-000000000001', 'Name', '##ProjectName##', 2, 250, 0, NULL, NULL, '/asyst/Project/form/auto/{ProjectId}?mode=view', 'name-cell', 'Name', 1),
  ('33333333-0000-0000-0000-000000000001', 'Code', 'Код', 3, 80, 0, NULL, NULL, NULL, NULL, 'Code', 1),
  ('33333333-0000-0000-0000-000000000001', 'Budget', 'Бюджет', 4, 100, 1, '# ##0.00', 'value / 1000', NULL, NULL, 'Budget', 1),
  ('33333333-0000-0000-0000-000000000001', 'StartDate', 'Дата начала', 5, 90, 2, 'dd.MM.yyyy', NULL, NULL, NULL, 'StartDate', 1),
  ('33333333-0000-0000-0000-000000000001', 'Status', 'Статус', 6, 100, 0, NULL, NULL, NULL, NULL, 'StatusId', 1),
  ('33333333-0000-0000-0000-000000000002', 'ProjectId', 'Ид', 1, 50, 1, NULL, NULL, NULL, NULL, NULL, 0),
  ('33333333-0000-0000-0000-000000000002', 'Name', 'Наименование', 2, 250, 0, NULL, NULL, NULL, NULL, 'Name', 1),
  ('33333333-0000-0000-0000-000000000002', 'Budget', 'Бюджет', 3, 100, 1, NULL, NULL, NULL, NULL, 'Budget', 1),
  ('33333333-0000-0000-0000-000000000003', 'Account', 'Логин', 1, 100, 0, NULL, NULL, NULL, NULL, NULL, 1),
  ('33333333-0000-0000-0000-000000000003', 'FullName', 'Имя', 2, 200, 0, NULL, NULL, NULL, NULL, NULL, 1);
INSERT INTO MetaViewFilter (ViewId, Name, Title, Position) VALUES
  ('33333333-0000-0000-0000-000000000001', 'Name', '##ProjectName##', 2),
  ('33333333-0000-0000-0000-000000000001', 'Code', 'Код', 1);
INSERT INTO MetaViewGroup (ViewId, Name, Expression, Position) VALUES
  ('33333333-0000-0000-0000-000000000001', 'Status', 'row.Status', 1);

INSERT INTO MetaForm (FormId, EntityId, Name, Title, IsEditForm) VALUES
  ('44444444-0000-0000-0000-000000000001', '11111111-0000-0000-0000-000000000001', 'ProjectEditForm', 'Проект', 1),
  ('44444444-0000-0000-0000-000000000002', '11111111-0000-0000-0000-000000000001', 'ProjectViewForm', 'Проект', 0);
INSERT INTO MetaFormElement (ElementId, FormId, ParentId, Name, Title, ElementType, FieldName, PropertyName, Position, IsAccessManaged, IsMultiple, IsNullable, Attributes, PicklistQuery, PicklistValueField, PicklistNameField) VALUES
  ('55555555-0000-0000-0000-000000000001', '44444444-0000-0000-0000-000000000001', NULL, 'MainTab', 'Основное', 'TabSheet', NULL, NULL, 1, 1, 0, 1, '{"id": "tabMain"}', NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000002', '44444444-0000-0000-0000-000000000001', '55555555-0000-0000-0000-000000000001', 'Name', '##ProjectName##', 'Field', 'Name', 'Name', 1, 0, 0, 0, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000003', '44444444-0000-0000-0000-000000000001', '55555555-0000-0000-0000-000000000001', 'Code', 'Код', 'Field', 'Code', 'Code', 2, 0, 0, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000004', '44444444-0000-0000-0000-000000000001', '55555555-0000-0000-0000-000000000001', 'Budget', 'Бюджет', 'Field', 'Budget', 'Budget', 3, 0, 0, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000005', '44444444-0000-0000-0000-000000000001', '55555555-0000-0000-0000-000000000001', 'StartDate', 'Дата начала', 'Field', 'StartDate', 'StartDate', 4, 0, 0, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000006', '44444444-0000-0000-0000-000000000001', '55555555-0000-0000-0000-000000000001', 'Status', 'Статус', 'Field', 'StatusId', 'Status', 5, 0, 0, 1, NULL,
     'SELECT StatusId, Name FROM ProjectStatus ORDER BY StatusId', 'StatusId', 'Name'),
  ('55555555-0000-0000-0000-000000000007', '44444444-0000-0000-0000-000000000001', NULL, 'Manager', 'Руководитель проекта', 'Role', 'ManagerId', 'Manager', 2, 0, 1, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000008', '44444444-0000-0000-0000-000000000001', NULL, 'Team', 'Команда', 'Role', 'TeamId', 'Team', 3, 1, 1, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000011', '44444444-0000-0000-0000-000000000002', NULL, 'Name', '##ProjectName##', 'Field', 'Name', 'Name', 1, 0, 0, 0, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000012', '44444444-0000-0000-0000-000000000002', NULL, 'Budget', 'Бюджет', 'Field', 'Budget', 'Budget', 2, 0, 0, 1, NULL, NULL, NULL, NULL),
  ('55555555-0000-0000-0000-000000000013', '44444444-0000-0000-0000-000000000002', NULL, 'Hint', NULL, 'Text', NULL, NULL, 3, 0, 0, 1, NULL, NULL, NULL, NULL);
UPDATE MetaFormElement SET Content = '<p>##ViewAdd##</p>' WHERE ElementId = '55555555-0000-0000-0000-000000000013';
INSERT INTO MetaFormHandler (HandlerId, FormId, Name) VALUES ('66666666-0000-0000-0000-000000000001', '44444444-0000-0000-0000-000000000001', 'CloseProject');
INSERT INTO MetaFormHandlerAction (ActionId, HandlerId, Name, Position, Query, TrueMessage, FalseMessage) VALUES
  ('77777777-0000-0000-0000-000000000001', '66666666-0000-0000-0000-000000000001', 'SetStatus', 1,
   'UPDATE Project SET StatusId = CASE WHEN @Flag = 1 THEN 3 ELSE 2 END WHERE ProjectId = @ProjectId', 'Проект закрыт', 'Проект открыт');

INSERT INTO MetaSaveCheck (EntityId, Position, Query, Message) VALUES
  ('11111111-0000-0000-0000-000000000001', 1, 'SELECT COUNT(*) FROM Project WHERE ProjectId = @Id AND (Budget IS NULL OR Budget >= 0)', 'Бюджет не может быть отрицательным');

INSERT INTO MetaRuleType (RuleTypeId, Name) VALUES ('99999999-0000-0000-0000-000000000001', 'Validation'), ('99999999-0000-0000-0000-000000000002', 'PhaseRules');
INSERT INTO MetaRule (RuleId, RuleTypeId, Name, Title, Description, Query) VALUES
  (1, '99999999-0000-0000-0000-000000000001', 'BudgetPositive', 'Бюджет больше нуля', 'Бюджет должен быть больше нуля', 'SELECT CASE WHEN CAST(@Budget AS FLOAT) > 0 THEN 1 ELSE 0 END'),
  (2, '99999999-0000-0000-0000-000000000002', 'HasStartDate', 'Дата начала указана', 'Укажите дату начала', 'SELECT CASE WHEN @StartDate IS NULL THEN 0 ELSE 1 END'),
  (3, '99999999-0000-0000-0000-000000000002', 'BudgetSet', 'Бюджет указан', 'Укажите бюджет', 'SELECT CASE WHEN @Budget IS NULL THEN 0 ELSE 1 END');
INSERT INTO AccessPhaseRule (EntityId, ActivityPhaseId, RuleId) VALUES
  ('11111111-0000-0000-0000-000000000001', 1, 2), ('11111111-0000-0000-0000-000000000001', 3, 3);

INSERT INTO MetaPage (PageId, Name, Title, MasterPageId) VALUES
  ('88888888-0000-0000-0000-000000000001', 'Master', 'Общее', NULL),
  ('88888888-0000-0000-0000-000000000002', 'Dashboard', '##Projects##', '88888888-0000-0000-0000-000000000001');
INSERT INTO MetaPageElement (PageId, Name, Title, Content, Query, Position) VALUES
  ('88888888-0000-0000-0000-000000000001', 'Greeting', NULL, '<p>##ViewRefresh##</p>', NULL, 1),
  ('88888888-0000-0000-0000-000000000002', 'MyProjects', 'Мои проекты', '<p>Проекты, где вы в роли</p>',
   'SELECT p.Name, p.Code FROM Project p INNER JOIN RoleMember m ON m.DataId = CAST(p.ProjectId AS NVARCHAR) AND m.EntityId = ''11111111-0000-0000-0000-000000000001'' WHERE m.AccountId = @AccountId ORDER BY p.Name', 1);

INSERT INTO MetaJSLibrary (JSLibraryId, Name, Script) VALUES
  ('aaaaaaaa-0000-0000-0000-000000000001', 'common', 'var Labels = { add: "##ViewAdd##", refresh: "##ViewRefresh##" };');
INSERT INTO MetaDataSet (DataSetId, Name) VALUES ('bbbbbbbb-0000-0000-0000-000000000001', 'ProjectSummary');
INSERT INTO MetaDataSetQuery (DataSetId, Position, Query) VALUES
  ('bbbbbbbb-0000-0000-0000-000000000001', 1, 'SELECT COUNT(*) AS ProjectCount, SUM(Budget) AS TotalBudget FROM Project'),
  ('bbbbbbbb-0000-0000-0000-000000000001', 2, 'SELECT Name, Budget FROM Project WHERE StatusId = @StatusId ORDER BY Name');

INSERT INTO AllowedView (AccountId, ViewId) VALUES (2, '33333333-0000-0000-0000-000000000002'), (3, NULL);
INSERT INTO ModifiedEntity (AccountId, EntityId) VALUES (2, '11111111-0000-0000-0000-000000000001');
INSERT INTO ViewSample (ViewSampleId, AccountId, ViewName, Name, Sample) VALUES
  ('cccccccc-0000-0000-0000-000000000001', 2, 'ProjectView', NULL, '{"sort": "Name"}'),
  ('cccccccc-0000-0000-0000-000000000002', 2, 'ProjectView', 'По бюджету', '{"sort": "Budget"}');

INSERT INTO GleaningTagType (GleaningTagTypeId, Title) VALUES (1, 'Регионы');
INSERT INTO GleaningTag (Name, EntityId, GleaningTagTypeId) VALUES
  ('Проекты', '11111111-0000-0000-0000-000000000001', NULL), ('Задачи', '11111111-0000-0000-0000-000000000003', NULL),
  ('Москва', NULL, 1), ('Казань', NULL, 1);
INSERT INTO Comment (EntityId, DataId, AuthorID, Content, ParentId, CreationDate) VALUES
  ('11111111-0000-0000-0000-000000000001', '1', 2, 'Начали работы', NULL, '2026-03-01 10:00:00');
INSERT INTO Board (AccountId, Body, CreationDate) VALUES (1, 'Добро пожаловать', '2026-01-10 09:00:00'), (2, 'Отчёт готов', '2026-01-11 09:30:00');
INSERT INTO Note (EntityId, DataId, AuthorId, AccountId, Subject, Body, Priority, CreationDate) VALUES
  ('11111111-0000-0000-0000-000000000001', '1', 1, 2, 'Проверьте смету', 'Смета обновлена', 2, '2026-03-02 12:00:00');
INSERT INTO MailQueue (Recipient, Subject, Body, Attempts, CreationDate) VALUES
  ('ivanov@example.test', 'Напоминание', '<p>Срок задачи</p>', 0, '2026-03-03 08:00:00'),
  ('petrov@example.test', 'Старое', '<p>Не отправлено</p>', 3, '2026-03-03 08:00:00');
INSERT INTO MetaDataHandler (EntityId, Name, Query, IsDeferred, Position) VALUES
  ('11111111-0000-0000-0000-000000000001', 'BudgetLog', 'INSERT INTO Log (Date, Type, Source, Message) VALUES (CURRENT_TIMESTAMP, ''Information'', ''BudgetLog'', ''Project '' || @ProjectId || '': '' || COALESCE(@Old_Budget, '''') || '' -> '' || COALESCE(@Budget, ''''))', 1, 1);

-- System entities read by the phase and change request handlers.
INSERT INTO MetaEntity (EntityId, Name, Title, ListTitle, EntityOwner, IsSystem, Kind, TableName, EntityIdFieldName, EntityDisplayFieldName) VALUES
  ('11111111-0000-0000-0000-000000000005', 'ActivityPhase', 'Фаза', 'Фазы', '', 1, 0, 'ActivityPhase', 'ActivityPhaseId', 'Name'),
  ('11111111-0000-0000-0000-000000000006', 'ChangeRequest', 'Запрос на изменение', 'Запросы на изменение', '', 1, 0, 'ChangeRequest', 'ChangeRequestId', 'Title'),
  ('11111111-0000-0000-0000-000000000007', 'ChangeRequestReview', 'Согласование запроса', 'Согласования', '', 1, 0, 'ChangeRequestReview', 'ChangeRequestReviewId', 'Comment');
INSERT INTO MetaField (FieldId, EntityId, Name, Title, DataTypeName, IsVisible, Position) VALUES
  ('22222222-0000-0000-0000-000000000051', '11111111-0000-0000-0000-000000000005', 'Name', 'Наименование', 'nvarchar', 1, 1),
  ('22222222-0000-0000-0000-000000000052', '11111111-0000-0000-0000-000000000005', 'IsArchive', 'Архив', 'bit', 1, 2),
  ('22222222-0000-0000-0000-000000000061', '11111111-0000-0000-0000-000000000006', 'Title', 'Заголовок', 'nvarchar', 1, 1),
  ('22222222-0000-0000-0000-000000000062', '11111111-0000-0000-0000-000000000006', 'State', 'Состояние', 'int', 1, 2),
  ('22222222-0000-0000-0000-000000000071', '11111111-0000-0000-0000-000000000007', 'State', 'Состояние', 'int', 1, 1);
INSERT INTO MetaDataHandler (EntityId, Name, Query, IsDeferred, Position) VALUES
  ('11111111-0000-0000-0000-000000000006', 'RequestLog', 'INSERT INTO Log (Date, Type, Source, Message) VALUES (CURRENT_TIMESTAMP, ''Information'', ''RequestLog'', ''Request '' || @ChangeRequestId || '': '' || COALESCE(@Old_State, '''') || '' -> '' || @State)', 0, 1);

-- Review cycles, the access matrix of projects and a local profile.
INSERT INTO ReviewCycle (ReviewCycleId, EntityId, Name, DocumentId, IsGrouping, IsMissprint) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 'Согласование бюджета', 2, 0, 0),
  (2, '11111111-0000-0000-0000-000000000001', 'Опечатка', 0, 0, 1);
INSERT INTO ReviewCycleReviewer (ReviewCycleId, AccountId, IsSuper, Position) VALUES (1, 1, 1, 1), (1, 3, 0, 2), (2, 1, 0, 1);
INSERT INTO AccessRule (AccessRuleId, EntityId, ActivityPhaseId, Name, Position, Query) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 3, 'Закрытый проект', 1, 'SELECT CASE WHEN @StatusId = 3 THEN 1 ELSE 0 END');
INSERT INTO AccessItem (AccessItemId, EntityId, ActivityPhaseId, AccessRuleId, ItemType, ItemId, IsRequired, DefaultIsVisible, DefaultIsReadonly, DefaultReviewCycleId, RoleDefaultIsVisible, RoleDefaultIsReadonly, RoleDefaultReviewCycleId) VALUES
  (1, '11111111-0000-0000-0000-000000000001', 3, 0, 1, '22222222000000000000000000000004', 1, 0, 1, 0, 1, 1, 1),
  (2, '11111111-0000-0000-0000-000000000001', 3, 0, 4, 'tabMain', 0, 0, 1, 0, 1, 0, 0),
  (3, '11111111-0000-0000-0000-000000000001', 3, 0, 7, '2', 0, 0, 0, 0, 1, 0, 0),
  (4, '11111111-0000-0000-0000-000000000001', 3, 1, 1, '22222222000000000000000000000002', 0, 1, 1, 0, 1, 1, 0),
  (5, '11111111-0000-0000-0000-000000000001', 1, 0, 2, '2', 1, 1, 1, 0, 1, 0, 0),
  (6, '11111111-0000-0000-0000-000000000001', 1, 0, 5, '1', 1, 1, 0, 0, 1, 0, 0),
  (7, '11111111-0000-0000-0000-000000000001', 3, 0, 1, '22222222000000000000000000000003', 0, 1, 1, 0, 1, 0, 0),
  (8, '11111111-0000-0000-0000-000000000001', 3, 0, 5, '3', 0, 0, 1, 0, 1, 0, 0);
INSERT INTO AccessItemRole (AccessItemId, RoleId, ParentEntityId, IsVisible, IsReadonly, ReviewCycleId) VALUES (1, 1, NULL, 1, 0, 0);
INSERT INTO LocalProfile (EntityId, DataId, ItemType, ItemId, Value) VALUES
  ('11111111-0000-0000-0000-000000000001', '1', 1, '22222222000000000000000000000003', 3),
  ('11111111-0000-0000-0000-000000000001', '2', 6, '1', 2);
INSERT INTO ChangeRequest (ChangeRequestId, AccountId, EntityId, FormId, DataId, ReviewCycleId, Title, State, IsSuper, CreationDate) VALUES
  (1, 3, '11111111-0000-0000-0000-000000000001', '44444444-0000-0000-0000-000000000001', '1', 1, 'Новый статус', 1, 1, '2026-03-05 00:00:00');
INSERT INTO ChangeRequestValue (ChangeRequestId, FormElementId, OldValue, OldDisplayValue, NewValue, NewDisplayValue, ChangeRequestType) VALUES
  (1, '55555555-0000-0000-0000-000000000006', '2', 'Исполнение', '3', 'Закрыт', 0);
INSERT INTO ChangeRequestReview (ChangeRequestId, AccountId, IsSuper, Position, State) VALUES (1, 1, 1, 1, 1), (1, 2, 0, 2, 1);

-- A report: projects of a status from a date.
INSERT INTO Report (ReportId, Name, Title) VALUES (1, 'Projects', '##Projects##');
INSERT INTO ReportFile (ReportId, Identifier, Name, Body, Url) VALUES
  (1, 'ReportingMainFile', 'Projects.rdl', CAST('<?xml version="1.0" encoding="utf-8"?>
<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition">
  <DataSets>
    <DataSet Name="Statuses"><Query><DataSourceName>AsystConnectionString</DataSourceName><CommandType>Text</CommandType><CommandText>SELECT StatusId, Name FROM ProjectStatus ORDER BY StatusId</CommandText><QueryParameters /></Query></DataSet>
    <DataSet Name="Projects"><Query><DataSourceName>Main</DataSourceName><CommandType>Text</CommandType><CommandText>SELECT Name, Code, Budget FROM Project WHERE StatusId = @StatusId AND StartDate &gt;= @StartFrom ORDER BY Name</CommandText>
      <QueryParameters><QueryParameter Name="@StatusId"><Value>=Parameters!StatusId.Value</Value></QueryParameter><QueryParameter Name="@StartFrom"><Value>=Parameters!StartFrom.Value</Value></QueryParameter></QueryParameters></Query></DataSet>
  </DataSets>
  <ReportParameters>
    <ReportParameter Name="StatusId"><DataType>Integer</DataType><Prompt>Статус</Prompt>
      <ValidValues><DataSetReference><DataSetName>Statuses</DataSetName><ValueField>StatusId</ValueField><LabelField>Name</LabelField></DataSetReference></ValidValues>
      <DefaultValue><Values><Value>2</Value></Values></DefaultValue></ReportParameter>
    <ReportParameter Name="StartFrom"><DataType>DateTime</DataType><Prompt>С даты</Prompt><DefaultValue><Values><Value>01.01.2025</Value></Values></DefaultValue></ReportParameter>
    <ReportParameter Name="Lang"><DataType>String</DataType><Hidden>true</Hidden></ReportParameter>
  </ReportParameters>
  <CustomProperties><CustomProperty><Name>ReportHardApply</Name><Value>false</Value></CustomProperty></CustomProperties>
</Report>' AS BLOB), NULL),
  (1, 'ReportingCSS', NULL, NULL, '/asyst/css/report.css');
