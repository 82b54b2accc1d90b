CREATE TABLE tasks (
    idtask INT NOT NULL PRIMARY KEY,
    idequipment INT NOT NULL
);

CREATE TABLE triggers (
    type INT NOT NULL,
    idtask INT NULL,
    text_log NTEXT NOT NULL
);
