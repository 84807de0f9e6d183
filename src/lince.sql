-- The lince database: the tables that procesalincevacaciones reads and writes.

CREATE TABLE tblpersonal (
    id serial PRIMARY KEY,
    nombres varchar(100),
    apellidos varchar(100),
    fechaingreso date,
    lucodigo integer,
    regimen varchar(50),
    situacion integer,
    numdiasvac numeric
);

CREATE TABLE tblpersonalsalidas (
    id serial PRIMARY KEY,
    mpcodigo integer,
    fechaentrada date,
    fechasalida date
);

CREATE TABLE tblpersonalcontratos (
    mpcodigo integer,
    fechainicial date,
    fechafinal date NULL,
    horasjornadadiaria integer
);

CREATE TABLE tblfestivos (
    fecha date,
    lucodigo integer NULL,
    tipoferiado varchar(50)
);

CREATE TABLE tblcontrol_cierre (
    id serial PRIMARY KEY,
    fechacierre date
);

CREATE TABLE tblvacaciones_codigotrabajo (
    descripcion varchar(100),
    numdiasvacacionperiodo integer,
    numdiasadicionalesanio integer,
    minimoaniosadicionales integer,
    maximoaniosadicionales integer,
    cargafinsemana boolean,
    cargaferiados boolean,
    descuentoproporcional boolean,
    periodocaducavacaciones integer,
    fechainicio date,
    fechafin date,
    regimen varchar(50)
);

CREATE TABLE tblvacaciones_parametros (
    id serial PRIMARY KEY,
    descripcion varchar(100),
    cargaatrasos boolean,
    numeroatrasos integer,
    periodoatrasos varchar(20),
    tiempominimoatrasos time,
    tiempoatrasos time,
    cargafaltas boolean,
    cargatiempoincompleto boolean,
    tiempominimoincompleto time,
    periodotiempoincompleto varchar(20),
    tiempoincompleto time,
    diasmaximosolicitud integer,
    diasadicionalesindividuales boolean,
    tiempominimoperiodo integer,
    tiempomaximoanio integer,
    horaslaborablesdiaria integer,
    fechainicio date,
    fechafin date,
    regimen varchar(50)
);

CREATE TABLE tblresumen (
    id serial PRIMARY KEY,
    mpcodigo integer,
    fecha date,
    hayatraso integer,
    sejustificaatraso integer,
    tiempoatraso time,
    esfalta integer,
    tienenovedad integer,
    horasfalta time
);

CREATE TABLE tblhisresumen (
    id serial PRIMARY KEY,
    mpcodigo integer,
    fecha date,
    hayatraso integer,
    sejustificaatraso integer,
    tiempoatraso time,
    esfalta integer,
    tienenovedad integer,
    horasfalta time
);

CREATE TABLE tblvacaciones_descuentos (
    id serial PRIMARY KEY,
    mpcodigo integer,
    fechainicial date,
    fechafinal date,
    horainicial time DEFAULT '00:00',
    horafinal time DEFAULT '00:00',
    diasferiados boolean DEFAULT false,
    diasfinsemana boolean DEFAULT false,
    numdiasferiados integer DEFAULT 0,
    tiempodescuentod numeric,
    tipodescuento varchar(50),
    vcparcodigo integer DEFAULT 0,
    horaslaborablesdiarias integer,
    is_active integer,
    autorizado integer DEFAULT 0
);

CREATE TABLE tblvacaciones_personal (
    id serial PRIMARY KEY,
    descripcion varchar(100),
    mpcodigo integer,
    fechainicio date,
    fechafin date,
    diasvacacionperiodo numeric,
    tiempoacumulado numeric,
    diasvacacionsolicitados numeric DEFAULT 0,
    diasvacaciondisponibles numeric DEFAULT 0,
    diasvacaciondisponiblesacum numeric,
    diasvacacioncaducadas numeric DEFAULT 0,
    is_active integer
);
